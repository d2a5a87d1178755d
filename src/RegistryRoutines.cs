/*
 * Keeps user accounts and per-license subscription records in the local-machine registry, each
 * string stored as AES-encrypted bytes in a binary value. Under a fixed root key, each user has a
 * subkey named by an eight-character id that holds the profile values, with an "Encryption Tool"
 * child that holds one subkey per license id. Each encrypt or decrypt call reloads the key and IV
 * from application settings into shared StaticRoutines fields. Subscription methods build their
 * paths from StaticRoutines._user, so a user must be loaded first, as GetUserAccount does. Most
 * methods catch and log exceptions, so failures show up as empty or default results.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Groups registry reads and writes for users and subscriptions; its only state of its own is
    /// the root path, and it shares data through StaticRoutines fields.
    /// </summary>
    public static class RegistryRoutines
    {
        /// <summary>
        /// Root path under HKLM. The trailing backslash lets callers append a user id directly, and
        /// GetUserDetails and UserExists strip it with Remove to open the root itself. It is public
        /// and mutable, and ResetPasswordWindow also builds its path from it.
        /// </summary>
        public static string _registryPath = @"SOFTWARE\LorleBex\";

        /// <summary>
        /// Creates or updates the license subkey for one subscription under the current user and
        /// writes seven encrypted values. It depends on StaticRoutines._user being set, and
        /// GetSubscriptions reads these same value names back.
        /// </summary>
        public static void WriteSubscriptionToRegistry(Subscription subscription)
        {            
            try
            {
                // Opened writable. OpenSubKey returns null when the path is missing, and the next
                // check then creates the key, so an existing license subkey has its values
                // overwritten rather than duplicated.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool\" + subscription.SubscriptionLicense.LicenseId, true);

                if (!CheckIfKeyExists(key))
                {
                    key = Registry.LocalMachine.CreateSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool\" + subscription.SubscriptionLicense.LicenseId);
                }

                // Each value is UTF-8 text encrypted by EncryptStringToBytesAes, so its length is
                // a multiple of 16 bytes; a 20-character ASCII license id becomes 32 bytes.
                key.SetValue("lid", EncryptStringToBytesAes(subscription.SubscriptionLicense.LicenseId), RegistryValueKind.Binary);
                key.SetValue("sid", EncryptStringToBytesAes(subscription.SubscriptionId.ToString()!), RegistryValueKind.Binary);
                key.SetValue("ue", EncryptStringToBytesAes(StaticRoutines._user.UserEmail), RegistryValueKind.Binary);                
                key.SetValue("ss", EncryptStringToBytesAes(subscription.SubscriptionStatus.ToString()), RegistryValueKind.Binary);
                // The expiry is stored as day, month and four-digit year with slashes under the
                // invariant culture, the exact format GetSubscriptions parses first. The time of
                // day is dropped here and restored there as 23:59:59.
                key.SetValue("sed", EncryptStringToBytesAes(subscription.SubscriptionExpirationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), RegistryValueKind.Binary);
                key.SetValue("smv", EncryptStringToBytesAes(subscription.SubscriptionMinimumVersion), RegistryValueKind.Binary);
                key.SetValue("rws", EncryptStringToBytesAes(subscription.SubscriptionRenewals.ToString()), RegistryValueKind.Binary);

                // If any SetValue throws, the values already written stay in place and the catch
                // below logs the error and shows a message box.
                key.Close();
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                MessageBox.Show("Error writing to registry", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Treats a null RegistryKey as a missing key, matching OpenSubKey's null result for absent
        /// paths; it does not open or query anything.
        /// </summary>
        public static bool CheckIfKeyExists(RegistryKey? registryKey )
        {
            bool keyExists = true;

            if (registryKey == null)
            {
                keyExists = false;
            }

            return keyExists;
        }
        #region Encrypt File 

        /// <summary>
        /// Encrypts a file with the settings key and IV, streaming it byte by byte through a
        /// CryptoStream into a new file of the same name at the root of drive C. FileMode.CreateNew
        /// makes it throw IOException if that file already exists, and nothing here catches it.
        /// </summary>
        public static void EncryptFileAes(FileInfo fileInfo)
        {
            StaticRoutines._aesKey = ConvertHexStringToByteArray(Properties.Settings.Default.aesKey, 32);
            StaticRoutines._aesIv = ConvertHexStringToByteArray(Properties.Settings.Default.aesIv, 16);

            string encryptedFileName = @"C:\" + fileInfo.Name;

            using (FileStream encryptedStream = new FileStream(encryptedFileName, FileMode.CreateNew))
            {
                using (Aes aes = Aes.Create())
                {                    
                    // Disposing the CryptoStream at the end of this block writes the final padded
                    // block before the output stream closes, so the nesting order matters.
                    using (CryptoStream cryptoStream = new CryptoStream(encryptedStream, aes.CreateEncryptor(StaticRoutines._aesKey, StaticRoutines._aesIv), CryptoStreamMode.Write))
                    {
                        using (FileStream normalStream = new FileStream(fileInfo.FullName, FileMode.Open))
                        {
                            // ReadByte returns -1 only at end of stream, so this int holds each
                            // byte value from 0 to 255 until then.
                            int data;

                            while ((data = normalStream.ReadByte()) != -1) cryptoStream.WriteByte((byte)data);
                        }
                    }
                }
            }
        }
        #endregion

        #region Encrypt String To Bytes

        /// <summary>
        /// Encrypts a string to AES bytes using the library's default CBC mode and PKCS7 padding,
        /// with the key and IV freshly parsed from settings. A 5-character ASCII string becomes 5
        /// UTF-8 bytes and so one 16-byte block.
        /// </summary>
        public static byte[] EncryptStringToBytesAes(string plainText)
        {
            // A 32-byte key selects AES-256 and a 16-byte IV matches the block size; these shared
            // fields are overwritten on every call.
            StaticRoutines._aesKey = ConvertHexStringToByteArray(Properties.Settings.Default.aesKey, 32);
            StaticRoutines._aesIv = ConvertHexStringToByteArray(Properties.Settings.Default.aesIv, 16);

            byte[] encrypted;

            using (Aes aes = Aes.Create())
            {
                ICryptoTransform encryptor = aes.CreateEncryptor(StaticRoutines._aesKey, StaticRoutines._aesIv);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // By default StreamWriter writes UTF-8 without a byte order mark.
                        // Disposing it flushes into and disposes the CryptoStream, which then
                        // emits the final padded block.
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // This must run after the writer is disposed; read earlier, the array
                        // would lack the final block. MemoryStream.ToArray still works after the
                        // stream is closed.
                        encrypted = memoryStream.ToArray();
                    }
                }
            }

            return encrypted;
        }

        #endregion

        #region Decrypt Bytes to string 

        /// <summary>
        /// Reverses EncryptStringToBytesAes with the same settings key and IV. Any failure, such as
        /// bad padding or bytes not made with that key, is logged and returns an empty string, so
        /// callers cannot tell a failed decrypt from empty stored text.
        /// </summary>
        public static string DecryptStringFromBytesAes(byte[] encryptedText)
        {
            string decrypted = string.Empty;

            try
            {
                StaticRoutines._aesKey = ConvertHexStringToByteArray(Properties.Settings.Default.aesKey, 32);
                StaticRoutines._aesIv = ConvertHexStringToByteArray(Properties.Settings.Default.aesIv, 16);

                using (Aes aes = Aes.Create())
                {
                    ICryptoTransform decryptor = aes.CreateDecryptor(StaticRoutines._aesKey, StaticRoutines._aesIv);

                    using (MemoryStream memoryStream = new MemoryStream(encryptedText))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                decrypted = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                decrypted = string.Empty;
            }
            return decrypted;
        }

        #endregion
        #region Migrate Encryption Tool Registry

        /// <summary>
        /// Copies users from an older layout, where user subkeys sat under an "Encryption Tool" key
        /// directly beneath the root, into the layout where each user key has its own "Encryption
        /// Tool" child. Values are copied as raw encrypted bytes, not re-encrypted, and the old
        /// keys are not deleted here. It uses its own literal root path, not _registryPath. A user
        /// is skipped when a user under the new root already has the same decrypted email, so
        /// repeated runs do not copy that user twice.
        /// </summary>
        public static void MigrateOldToNewStructureMV()
        {
            try
            {
                // Migrate old registry structure to new
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LanmeTo\Encryption Tool", true);

                if (CheckIfKeyExists(key))
                {
                    foreach (string userId in key.GetSubKeyNames().ToList())
                    {
                        // Opened read-only; its values are read once and written unchanged to the
                        // new key.
                        RegistryKey userKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LanmeTo\Encryption Tool\" + userId);

                        object px = userKey.GetValue("px")!;
                        object fn = userKey.GetValue("fn")!;
                        object ln = userKey.GetValue("ln")!;
                        object el = userKey.GetValue("el")!;
                        string ue = "";
                        object te = userKey.GetValue("te")!;
                        object on = userKey.GetValue("on")!;
                        object pdh = userKey.GetValue("pdh")!;
                        object pds = userKey.GetValue("pds")!;
                        object dob = userKey.GetValue("dob")!;

                        // A missing or empty "el" leaves ue as an empty string, which
                        // UserEmailExists then compares against each stored email that decrypts.
                        if (el != null && ((byte[])el).Length != 0)
                        {
                            ue = DecryptStringFromBytesAes((byte[])el);
                        }

                        if (!UserEmailExists(@"SOFTWARE\LanmeTo", ue))
                        {
                            // CreateSubKey opens the key if it already exists, so values already
                            // at that user id are overwritten.
                            RegistryKey newKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LanmeTo\" + userId);

                            // SetValue throws ArgumentNullException on a null value, so a user
                            // missing any of these nine values ends the whole migration in the
                            // catch below, leaving earlier users already copied.
                            newKey.SetValue("px", px, RegistryValueKind.Binary);
                            newKey.SetValue("fn", fn, RegistryValueKind.Binary);
                            newKey.SetValue("ln", ln, RegistryValueKind.Binary);
                            newKey.SetValue("el", el, RegistryValueKind.Binary);
                            newKey.SetValue("te", te, RegistryValueKind.Binary);
                            newKey.SetValue("on", on, RegistryValueKind.Binary);
                            newKey.SetValue("pdh", pdh, RegistryValueKind.Binary);
                            newKey.SetValue("pds", pds, RegistryValueKind.Binary);
                            newKey.SetValue("dob", dob, RegistryValueKind.Binary);

                            // Each old license subkey becomes a subkey of the new user's
                            // "Encryption Tool" key under the same license id.
                            foreach (string subkeyId in userKey.GetSubKeyNames())
                            {
                                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LanmeTo\Encryption Tool\" + userId + "\\" + subkeyId);

                                object lid = subKey.GetValue("lid")!;
                                object sid = subKey.GetValue("sid")!;
                                object sed = subKey.GetValue("sed")!;
                                object ss = subKey.GetValue("ss")!;
                                object smv = subKey.GetValue("smv")!;

                                RegistryKey newsubKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LanmeTo\" + userId + @"\Encryption Tool\" + subkeyId);

                                newsubKey.SetValue("lid", lid, RegistryValueKind.Binary);
                                newsubKey.SetValue("sid", sid, RegistryValueKind.Binary);
                                // The user's encrypted email from "el" is stored as "ue", which
                                // GetSubscriptions decrypts to match licenses to the signed-in
                                // user. "rws" is not copied, and GetSubscriptions reads its
                                // absence as zero renewals.
                                newsubKey.SetValue("ue", el, RegistryValueKind.Binary);
                                newsubKey.SetValue("sed", sed, RegistryValueKind.Binary);
                                newsubKey.SetValue("ss", ss, RegistryValueKind.Binary);
                                newsubKey.SetValue("smv", smv, RegistryValueKind.Binary);

                                newsubKey.Close();
                                subKey.Close();
                            }
                            newKey.Close();
                        }
                        userKey.Close();
                    }
                    key.Close();
                }

            }
            catch (Exception ex)
            {
                // Only logs, so the caller gets no signal of success or failure.
                App.log4Net.Error(ex.ToString());
            }
            
        }

        #endregion
        #region Get Subscription function

        /// <summary>
        /// Rebuilds StaticRoutines._subscriptionList from the current user's license subkeys,
        /// decrypting each value. Only subkeys whose "ue" decrypts to
        /// StaticRoutines._user.UserEmail are added; the rest are ignored.
        /// </summary>
        public static void GetSubscriptions()
        {
            // Cleared before the try, so a failure leaves the list empty or holding only the
            // subscriptions read before the exception.
            StaticRoutines._subscriptionList.Clear();
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool", true);
                if (CheckIfKeyExists(key))
                {
                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\" + StaticRoutines._softwareName + @"\" + subkeyName);
                        Subscription subscription = new Subscription();

                        // The null-forgiving operators only silence compiler warnings; GetValue
                        // still returns null for absent values, and each check below handles that.
                        object lid = subkey.GetValue("lid")!;
                        object sid = subkey.GetValue("sid")!;
                        object ue = subkey.GetValue("ue")!;
                        object sed = subkey.GetValue("sed")!;
                        object ss = subkey.GetValue("ss")!;
                        object smv = subkey.GetValue("smv")!;
                        object rws = subkey.GetValue("rws")!;

                        // A subkey without a non-empty "ue" value is skipped entirely.
                        if (ue != null && ((byte[])ue).Length != 0)
                        {
                            if(DecryptStringFromBytesAes((byte[])ue) == StaticRoutines._user.UserEmail)
                            {
                                if (lid != null && ((byte[])lid).Length != 0)
                                {
                                    subscription.SubscriptionLicense = new License { LicenseId = DecryptStringFromBytesAes((byte[])lid) };
                                }

                                if (sid != null && ((byte[])sid).Length != 0)
                                {
                                    // Convert.ToInt32 throws FormatException on text that is not
                                    // an integer, for example the empty string from a failed
                                    // decrypt, and the outer catch then ends the whole loop.
                                    subscription.SubscriptionId = Convert.ToInt32(DecryptStringFromBytesAes((byte[])sid));
                                }

                                if (sed != null && ((byte[])sed).Length != 0)
                                {
                                    string ssed = DecryptStringFromBytesAes((byte[])sed);
                                    bool hasError = false;
                                    try
                                    {
                                        // Parsed as day/month/year the date lands at midnight, and
                                        // the additions move it to 23:59:59, so a subscription
                                        // stays valid through its last day: the text for the 5th
                                        // of a month gives 23:59:59 on the 5th.
                                        subscription.SubscriptionExpirationDate = DateTime.ParseExact(ssed, "dd/MM/yyyy", CultureInfo.InvariantCulture).AddHours(23).AddMinutes(59).AddSeconds(59);
                                    }
                                    catch (Exception ex)
                                    {
                                        App.log4Net.Error(ex.ToString());
                                        hasError = true;
                                    }

                                    if (hasError)
                                    {
                                        try
                                        {
                                            // Fallback for text in another format, parsed with the
                                            // current culture. No end-of-day adjustment is applied
                                            // here, so such a date keeps whatever time it parsed
                                            // to.
                                            subscription.SubscriptionExpirationDate = DateTime.Parse(ssed);
                                        }
                                        catch (Exception ex)
                                        {
                                            App.log4Net.Error(ex.ToString());
                                            // When both parses fail, the default DateTime is used,
                                            // which equals DateTime.MinValue.
                                            subscription.SubscriptionExpirationDate = new DateTime();
                                        }
                                    }
                                }

                                if (ss != null && ((byte[])ss).Length != 0)
                                {
                                    // Enum.Parse is case-sensitive and matches member names, so
                                    // the stored text must equal a Status name such as "REVOKED",
                                    // as written by RevokeSubscription. Unknown text throws and
                                    // ends the loop through the outer catch.
                                    subscription.SubscriptionStatus = (Subscription.Status)Enum.Parse(typeof(Subscription.Status), DecryptStringFromBytesAes((byte[])ss));
                                }

                                if (smv != null && ((byte[])smv).Length != 0)
                                {
                                    subscription.SubscriptionMinimumVersion = DecryptStringFromBytesAes((byte[])smv);
                                }

                                // Subkeys without "rws", such as those created by
                                // MigrateOldToNewStructureMV, get zero renewals.
                                if (rws != null && ((byte[])rws).Length != 0)
                                {
                                    subscription.SubscriptionRenewals = Convert.ToInt32(DecryptStringFromBytesAes((byte[])rws));
                                }
                                else
                                {
                                    subscription.SubscriptionRenewals = 0;
                                }
                                StaticRoutines._subscriptionList.Add(subscription);
                            }                            
                        }
                    }                    
                }

            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }            
        }
        #endregion
        #region Delete Subscription function

        /// <summary>
        /// Deletes the license subkey named licenseId under the current user's "Encryption Tool"
        /// key. A missing parent key or license key leaves the registry unchanged.
        /// </summary>
        public static void DeleteSubscription(string licenseId)
        {            
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool", true);

                if (CheckIfKeyExists(key))
                {
                    RegistryKey licenseKey = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool\" + licenseId, true);

                    if (CheckIfKeyExists(licenseKey))
                    {
                        // DeleteSubKey removes only a key that has no subkeys; the license keys
                        // written in this class hold values only.
                        key.DeleteSubKey(licenseId);
                    }
                }                
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
        }
        #endregion
        #region Revoke Subscription function

        /// <summary>
        /// Marks each listed subscription as revoked, both in the registry and in the in-memory
        /// StaticRoutines._licenseList. Subscriptions are matched by id through SubscriptionExists,
        /// which maps a subscription id to its license subkey name. The try sits inside the loop,
        /// so a failing item is logged and the rest still run.
        /// </summary>
        public static void RevokeSubscriptions(List<Subscription> revokedSubscriptions)
        {            
            foreach (Subscription item in revokedSubscriptions)
            {
                try
                {
                    string licenseId = SubscriptionExists(item.SubscriptionId.ToString());
                    // SubscriptionExists returns string.Empty when no stored "sid" matches, and
                    // such items are skipped.
                    if (licenseId != "")
                    {
                        RevokeSubscription(licenseId);

                        // Every license in the shared list with that id is updated, not only the
                        // first.
                        foreach (License license in StaticRoutines._licenseList)
                        {
                            if (license.LicenseId == licenseId)
                            {
                                license.LicenseStatusPropertyChanged = Subscription.Status.REVOKED;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.log4Net.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Overwrites only the encrypted "ss" value of one license subkey and leaves the other
        /// values as they are. If the subkey is missing, OpenSubKey returns null and the resulting
        /// exception is caught and logged.
        /// </summary>
        public static void RevokeSubscription(string licenseId)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool\" + licenseId, true);

                // "REVOKED" matches the Subscription.Status member name, so GetSubscriptions
                // parses it back with Enum.Parse.
                key.SetValue("ss", EncryptStringToBytesAes("REVOKED"), RegistryValueKind.Binary);

                key.Close();
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
        }
        #endregion
        #region User registry functions

        /// <summary>
        /// Builds a User from the email saved in application settings and, when that email is
        /// non-empty, fills in the rest from the registry through GetUserDetails. If there is no
        /// saved email or no registry match, the other fields stay as the User constructor left
        /// them.
        /// </summary>
        public static User GetUserAccount()
        {
            User user = new User();
            try
            {
                if (Properties.Settings.Default.userEmail == null)
                {
                    user.UserEmail = "";
                }
                else
                {
                    user.UserEmail = Properties.Settings.Default.userEmail;
                }
                // An empty email skips the registry scan.
                if (user.UserEmail != "")
                {
                    user = GetUserDetails(user);
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
            return user;
        }

        /// <summary>
        /// Scans the subkeys of path for one whose decrypted "el" equals ue exactly, with case
        /// counting, and stops at the first match. A missing path or any exception gives false.
        /// Subkeys without "el", such as an "Encryption Tool" key at that level, are skipped.
        /// </summary>
        public static bool UserEmailExists(string path, string ue)
        {
            bool exists = false;

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
                if (CheckIfKeyExists(key))
                {
                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = Registry.LocalMachine.OpenSubKey(path + @"\" + subkeyName);
                        object el = subkey.GetValue("el");
                        string email = string.Empty;

                        // A stored email that fails to decrypt becomes an empty string here, so it
                        // matches only when ue is also empty.
                        if (el != null && ((byte[])el).Length != 0)
                        {                            
                            email = DecryptStringFromBytesAes((byte[])el);

                            if (email == ue)
                            {
                                exists = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
            return exists;
        }

        /// <summary>
        /// Returns the name of the subkey under path whose decrypted "el" equals ue, or
        /// string.Empty if there is none. There is no break, so with duplicates the last match in
        /// enumeration order wins. It has no try, so exceptions reach the caller.
        /// </summary>
        public static string GetUserRegistryKeyByEmail(string path, string ue)
        {
            string userKey = string.Empty;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
            if (CheckIfKeyExists(key))
            {
                foreach (string subkeyName in key.GetSubKeyNames())
                {
                    RegistryKey subkey = Registry.LocalMachine.OpenSubKey(path + @"\" + subkeyName);
                    object el = subkey.GetValue("el");
                    string email = string.Empty;

                    if (el != null && ((byte[])el).Length != 0)
                    {
                        email = DecryptStringFromBytesAes((byte[])el);

                        if (email == ue)
                        {
                            userKey = subkeyName;
                        }
                    }
                }
            }

            return userKey;
        }

        /// <summary>
        /// Finds the user subkey under the root whose decrypted email equals user.UserEmail and
        /// fills the passed object with its id and decrypted profile, returning that same object.
        /// With no match the object comes back unchanged; with several matches the last one wins.
        /// </summary>
        public static User GetUserDetails(User user)
        {
            try
            {
                // Remove drops the trailing backslash so the root key itself opens; each child is
                // then reached by appending its name to _registryPath as it is.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath.Remove(_registryPath.Length - 1, 1), true);
                if (CheckIfKeyExists(key))
                {
                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = Registry.LocalMachine.OpenSubKey(_registryPath + subkeyName);
                        object el = subkey.GetValue("el");
                        string email = string.Empty;

                        if (el != null && ((byte[])el).Length != 0)
                        {
                            email = DecryptStringFromBytesAes((byte[])el);

                            // This is an exact string comparison, so callers that lowercase their
                            // input, as ResetPasswordWindow does, find only emails stored in that
                            // form.
                            if (email == user.UserEmail)
                            {
                                object px = subkey.GetValue("px")!;
                                object fn = subkey.GetValue("fn")!;
                                object ln = subkey.GetValue("ln")!;
                                object te = subkey.GetValue("te")!;
                                object on = subkey.GetValue("on")!;
                                object pdh = subkey.GetValue("pdh")!;
                                object pds = subkey.GetValue("pds")!;
                                object dob = subkey.GetValue("dob")!;

                                // The subkey name is the user id from which the subscription paths
                                // are later built.
                                user.UserId = subkeyName;
                                user.UserPrefix = DecryptStringFromBytesAes((byte[])px);
                                user.UserFirstName = DecryptStringFromBytesAes((byte[])fn);
                                user.UserLastName = DecryptStringFromBytesAes((byte[])ln);
                                user.UserTitle = DecryptStringFromBytesAes((byte[])te);
                                user.UserOrganization = DecryptStringFromBytesAes((byte[])on);
                                user.UserDateOfBirth = DecryptStringFromBytesAes((byte[])dob);
                                // Hash and salt are stored as raw bytes by RegisterUser and the
                                // password reset, so they are returned Base64-encoded instead of
                                // decrypted. If a value is missing, ToBase64String throws, the
                                // fields already set stay, and the catch logs the error.
                                user.UserPasswordHash = Convert.ToBase64String((byte[])pdh);
                                user.UserPasswordSalt = Convert.ToBase64String((byte[])pds);
                            }
                        }
                        subkey.Close();
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
            return user;
        }

        /// <summary>
        /// Returns the name of the license subkey whose decrypted "sid" equals subscriptionId, or
        /// string.Empty if there is none.
        /// </summary>
        public static string SubscriptionExists(string subscriptionId)
        {
            string licenseId = string.Empty;

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool", true);
                if (CheckIfKeyExists(key))
                {
                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId + @"\Encryption Tool" + @"\" + subkeyName);
                        object sid = subkey.GetValue("sid");

                        if (sid != null && ((byte[])sid).Length != 0)
                        {
                            string data = DecryptStringFromBytesAes((byte[])sid);
                            // This is a string comparison, so subscriptionId must be formatted as
                            // WriteSubscriptionToRegistry wrote it, through int.ToString. There is
                            // no break, so the last match wins.
                            if (data == subscriptionId)
                            {
                                licenseId = subkeyName;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
            return licenseId;
        }

        /// <summary>
        /// Reports whether any user under the root has the given email, compared exactly as passed
        /// after decryption. An empty email returns false at once without touching the registry.
        /// </summary>
        public static bool UserExists(string email)
        {
            if (email == string.Empty)
            {
                return false;
            }

            bool exists = false;

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath.Remove(_registryPath.Length - 1, 1), true);
                if(CheckIfKeyExists(key))
                {
                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = Registry.LocalMachine.OpenSubKey(_registryPath + subkeyName);
                        object el = subkey.GetValue("el");
                        // Closed right after reading "el", since only that value is needed.
                        subkey.Close();

                        string storedEmail = string.Empty;

                        if (el != null && ((byte[])el).Length != 0)
                        {
                            storedEmail = DecryptStringFromBytesAes((byte[])el);

                            if (storedEmail == email)
                            {
                                exists = true;
                                break;
                            }
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
            return exists;
        }

        /// <summary>
        /// Creates a user subkey under a fresh random id and writes the encrypted profile plus the
        /// password hash and salt. Unlike most methods here, it rethrows after logging, so the
        /// caller can report a failed registration.
        /// </summary>
        public static void RegisterUser(string email, string prefix, string firstName, string lastName, string title, string organization, string dateOfBirth, byte[] passwordHash, byte[] passwordSalt)
        {
            try
            {
                // The id is the first eight hex digits of a GUID string, for example "3f2a9c1e"
                // from "3f2a9c1e-…", which allows 16^8 names. The loop below draws again while a
                // key with that name exists.
                Guid guid = Guid.NewGuid();
                string subkeyname = guid.ToString().Substring(0, 8);

                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + subkeyname, true);

                while (CheckIfKeyExists(key))
                {
                    guid = Guid.NewGuid();
                    subkeyname = guid.ToString().Substring(0, 8);
                    key = Registry.LocalMachine.OpenSubKey(_registryPath + subkeyname, true);
                }

                // The loop exits only when no key has that name, so this branch always runs and
                // creates the key.
                if (!CheckIfKeyExists(key))
                {
                    key = Registry.LocalMachine.CreateSubKey(_registryPath + subkeyname);
                }

                key.SetValue("el", EncryptStringToBytesAes(email), RegistryValueKind.Binary);
                key.SetValue("px", EncryptStringToBytesAes(prefix), RegistryValueKind.Binary);
                key.SetValue("fn", EncryptStringToBytesAes(firstName), RegistryValueKind.Binary);
                key.SetValue("ln", EncryptStringToBytesAes(lastName), RegistryValueKind.Binary);
                key.SetValue("dob", EncryptStringToBytesAes(dateOfBirth), RegistryValueKind.Binary);
                key.SetValue("te", EncryptStringToBytesAes(title), RegistryValueKind.Binary);
                key.SetValue("on", EncryptStringToBytesAes(organization), RegistryValueKind.Binary);
                // Hash and salt arrive as bytes and are stored unchanged; GetUserDetails returns
                // them Base64-encoded, and ResetPasswordWindow replaces them.
                key.SetValue("pdh", passwordHash, RegistryValueKind.Binary);
                key.SetValue("pds", passwordSalt, RegistryValueKind.Binary);
                key.Close();

            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Rewrites the six encrypted profile values of the current StaticRoutines._user. Email,
        /// hash and salt are left untouched, and nothing happens if the user key is missing.
        /// </summary>
        public static void UpdateUser(string prefix, string firstName, string lastName, string title, string organization, string dateOfBirth)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath + StaticRoutines._user.UserId, true);
                if (CheckIfKeyExists(key))
                {
                    key.SetValue("px", EncryptStringToBytesAes(prefix), RegistryValueKind.Binary);
                    key.SetValue("fn", EncryptStringToBytesAes(firstName), RegistryValueKind.Binary);
                    key.SetValue("ln", EncryptStringToBytesAes(lastName), RegistryValueKind.Binary);
                    key.SetValue("dob", EncryptStringToBytesAes(dateOfBirth), RegistryValueKind.Binary);
                    key.SetValue("te", EncryptStringToBytesAes(title), RegistryValueKind.Binary);
                    key.SetValue("on", EncryptStringToBytesAes(organization), RegistryValueKind.Binary);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }
        }
        #endregion
        #region Utilities 
        /// <summary>
        /// Parses hex text two characters at a time into a new array of byteArrayLength bytes,
        /// leaving unused positions zero: "0aff" with length 4 gives {0x0A, 0xFF, 0, 0}. An odd
        /// trailing character is ignored, so "abc" gives 0xAB followed by zeros. Null text, non-hex
        /// characters, or more pairs than the array holds throw inside the try, and the method then
        /// returns an empty array instead.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string str, int byteArrayLength)
        {
            byte[] array = new byte[byteArrayLength];

            try
            {
                for (int i = 0; i < str.Length; i += 2)
                {
                    // Skips the last index of odd-length text, where Substring(i, 2) would run
                    // past the end.
                    if (i != str.Length - 1)
                    {
                        array[i / 2] = Convert.ToByte(str.Substring(i, 2), 16);
                    }
                }
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                return new byte[0];
            }

            return array;

        }
        #endregion
    }
}
