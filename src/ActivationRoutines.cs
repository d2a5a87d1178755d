/*
 * Validates and applies activation or renewal files for a license, and holds the helpers that
 * check them. ActivateLicense and RenewLicense read a Base64 file, decrypt it through
 * RegistryRoutines and parse the JSON. They pass it to CanActivate or CanRenew, which return an
 * empty string on success or a user-facing error message. The key check rebuilds the key's tail
 * from an MD5 of the license id, the current user's email, the expiry string and hashes of the
 * motherboard and CPU identifiers read over WMI. On success the subscription is written to the
 * registry, the revoked subscriptions listed in the file are applied, and the license DLL is
 * downloaded if it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Windows;
using PELSARA.EncryptionTool;
using System.Management;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace PELSARA.EncryptionTool
{
  public static class ActivationRoutines
  {

    /// <summary>
    /// Returns the first baseboard serial number WMI reports. Any exception, including a null
    /// property value failing on ToString, is logged and yields an empty string, which still feeds
    /// the activation key hash.
    /// </summary>
    public static string GetMotherBoardSerialNumber()
    {
      string serialNumber = string.Empty;

      try
      {

        var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");

        foreach (ManagementObject obj in searcher.Get())
        {
          serialNumber = obj["SerialNumber"].ToString();
          break;
        }
      }
      catch (Exception ex)
      {
        App.log4Net.Error(ex.ToString());
      }

      return serialNumber;
    }

    /// <summary>
    /// Same pattern as GetMotherBoardSerialNumber, using the first processor's ProcessorId.
    /// Failures are logged and give an empty string.
    /// </summary>
    public static string GetCpuSerialNumber()
    {
      string serialNumber = string.Empty;

      try
      {
        var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");

        foreach (ManagementObject obj in searcher.Get())
        {
          serialNumber = obj["ProcessorId"].ToString();
          break;
        }
      }
      catch (Exception ex)
      {
        App.log4Net.Error(ex.ToString());
      }


      return serialNumber;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and formats each byte as two lowercase hex digits, giving a
    /// 64-character string.
    /// </summary>
    public static string ConvertToSHA256(string value)
    {
      StringBuilder Sb = new StringBuilder();

      using (SHA256 hash = SHA256.Create())
      {
        Encoding enc = Encoding.UTF8;
        Byte[] result = hash.ComputeHash(enc.GetBytes(value));

        foreach (Byte b in result)
          Sb.Append(b.ToString("x2"));
      }

      return Sb.ToString();
    }

    /// <summary>
    /// Convert.ToHexString emits uppercase hex, so the result is 32 uppercase characters, unlike
    /// ConvertToSHA256. Key comparisons in this class depend on that exact casing.
    /// </summary>
    public static string ConvertToMD5(string value)
    {
      using (var md5 = MD5.Create())
      {
        var input = Encoding.UTF8.GetBytes(value);
        var hash = md5.ComputeHash(input);

        return Convert.ToHexString(hash);
      }
    }

    /// <summary>
    /// Builds a free-looking full path for a file in path. fileName is matched against bare file
    /// names, so it should carry no directory. Example: if "request.txt" exists alongside "request
    /// (1).txt" and "request (2).txt", two numbered copies match and the result is path\request
    /// (3).txt.
    /// </summary>
    public static string IncrementRequestFile(string path, string fileName)
    {
      string result = "";

      DirectoryInfo dirInfo = new DirectoryInfo(path);
      FileInfo fileInformation = new FileInfo(fileName);
      FileInfo[] fileInfoList = dirInfo.GetFiles();

      // A numbered name is only produced when the plain name is already taken; otherwise the name
      // is used as given.
      var results = fileInfoList.Where(fi => fi.Name == fileName);
      if (results.Count() > 0)
      {
        
        // Counts files whose name contains the base name followed by whitespace and a
        // parenthesized number. The match is unanchored and uses the count rather than the highest
        // number, so gaps in the numbering are not filled.
        var filteredResult = fileInfoList.Where(di => Regex.Match(di.Name, Regex.Escape(fileInformation.Name.Replace(fileInformation.Extension, "")) + "\\s[(][\\d]+[)]").Success).ToList();
        if (filteredResult.Count() > 0)
        {
          result = path + "\\" + fileInformation.Name.Replace(fileInformation.Extension, "") + " (" + (filteredResult.Count() + 1) + ")" + fileInformation.Extension;
        }
        else
        {
          result = path + "\\" + fileInformation.Name.Replace(fileInformation.Extension, "") + " (1)" + fileInformation.Extension;
        }
        
      }
      else
      {
        result = path + "\\" + fileName;
      }

      return result;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's message is returned. A missing JSON key
    /// yields null, which makes ParseExact or Substring throw; callers catch this and show a
    /// generic failure.
    /// </summary>
    public static string CanActivate(dynamic subscription, License license)
    {

      string result = "";

      string subId = subscription["SubscriptionId"];
      string licenseId = subscription["LicenseId"];
      string activationKey = subscription["Activation Key2"];
      string build = subscription["Build"];
      string expiryDate = subscription["Expiration Date"];
      string minimumVersion = subscription["Subscription Minimum Version"];
      string revokedDate = subscription["Revoked Date"];
      string unrevokedDate = subscription["Unrevoked Date"];

      DateTime now = DateTime.Now;

      // The file's expiry is a date only. It is pushed to 23:59:59 so the subscription stays valid
      // through that whole day, e.g. "05/03/2025" becomes 5 March 2025 23:59:59.
      DateTime expDate = DateTime.ParseExact(expiryDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
      expDate = expDate.AddHours(23);
      expDate = expDate.AddMinutes(59);
      expDate = expDate.AddSeconds(59);


      // The expected key is these first 8 characters of the supplied key plus a 32-character MD5,
      // so a valid key is exactly 40 characters. A key shorter than 8 characters throws here.
      string keyStart = activationKey.Substring(0, 8);
      // The inner hashes tie the key to this machine's hardware, and the user email comes from the
      // shared StaticRoutines state. The same file fails on another machine or for another user.
      string keyEnd = ConvertToMD5(license.LicenseId + StaticRoutines._user.UserEmail + expiryDate + ConvertToMD5(GetMotherBoardSerialNumber()) + ConvertToMD5(GetCpuSerialNumber()));


      if (DateTime.Compare(expDate, now) <= 0)
      {
        result = "Invalid expiration date";
        return result;
      }

      if (StaticRoutines._build != build)
      {
        result = "Subscription is not valid for " + StaticRoutines._build + " software.";
        return result;
      }

      if(StaticRoutines.IsCompatible(minimumVersion) == false)
      {
        result = "Subscription is not compatible with this software version, please update to the latest version";
        return result;
      }

      if (keyStart + keyEnd != activationKey)
      {
        result = "Invalid activation key. Please make sure you have selected the correct activation file";
        return result;
      }

      // A revoked license passes only if the file carries both a revoked and an unrevoked
      // timestamp. A missing or empty value for either one rejects it.
      if (license.LicenseStatus == Subscription.Status.REVOKED && (revokedDate == "" || revokedDate == null || unrevokedDate == "" || unrevokedDate == null))
      {
        result = "Subscription is revoked, please create a new request";
        return result;
      }

      if (license.LicenseStatus == Subscription.Status.REVOKED && revokedDate != "" && revokedDate != null && unrevokedDate != "" && unrevokedDate != null)
      {
        try
        {
          // Timestamps use hundredths of a second, e.g. "01/02/2024 9:05:30.25". A parse failure
          // is reported as an unrevocation date error instead of propagating.
          DateTime unrevoked = DateTime.ParseExact(unrevokedDate, "dd/MM/yyyy H:mm:ss.ff", CultureInfo.InvariantCulture);
          DateTime revoked = DateTime.ParseExact(revokedDate, "dd/MM/yyyy H:mm:ss.ff", CultureInfo.InvariantCulture);

          // Unrevocation must be at or after revocation. An equal pair passes and the method falls
          // through to success.
          if (DateTime.Compare(revoked, unrevoked) > 0)
          {
            result = "Subscription is revoked, please create a new request.";
            return result;
          }
        }
        catch (Exception ex)
        {
          App.log4Net.Error(ex.ToString());
          result = "Invalid unrevokation date, please contact support.";
          return result;
        }
      }

      return result;
    }

    /// <summary>
    /// Runs the same checks as CanActivate, plus a staleness check placed first. currentExpDate is
    /// computed from the license's stored expiry but takes part in no check.
    /// </summary>
    public static string CanRenew(dynamic subscription, License license)
    {
      string result = "";

      string subId = subscription["SubscriptionId"];
      string licenseId = subscription["LicenseId"];
      string activationKey = subscription["Activation Key2"];
      string build = subscription["Build"];
      string expiryDate = subscription["Expiration Date"];
      string minimumVersion = subscription["Subscription Minimum Version"];
      string revokedDate = subscription["Revoked Date"];
      string unrevokedDate = subscription["Unrevoked Date"];
      int subscriptionRenewal = 0;

      // A missing or non-numeric SubscriptionRenewals is treated as 0 renewals.
      try
      {
        string renewals = subscription["SubscriptionRenewals"];
        subscriptionRenewal = int.Parse(renewals);
      }
      catch (Exception ex)
      {
        subscriptionRenewal = 0;
      }

      DateTime now = DateTime.Now;

      // int.Parse runs inside the filter for each stored subscription. A non-numeric
      // SubscriptionId throws only when the list is non-empty.
      List<Subscription> subs = StaticRoutines._subscriptionList.Where(s => s.SubscriptionId == int.Parse(subId)).ToList();

      DateTime expDate = DateTime.ParseExact(expiryDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
      expDate = expDate.AddHours(23);
      expDate = expDate.AddMinutes(59);
      expDate = expDate.AddSeconds(59);

      DateTime currentExpDate = DateTime.ParseExact(license.LicenseExpirationDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
      currentExpDate = currentExpDate.AddHours(23);
      currentExpDate = currentExpDate.AddMinutes(59);
      currentExpDate = currentExpDate.AddSeconds(59);

      string keyStart = activationKey.Substring(0, 8);
      string keyEnd = ConvertToMD5(license.LicenseId + StaticRoutines._user.UserEmail + expiryDate + ConvertToMD5(GetMotherBoardSerialNumber()) + ConvertToMD5(GetCpuSerialNumber()));

      // Rejects a file older than what is stored. Example: stored renewals 3 and file renewals 2
      // fails, while file renewals 3 or 4 passes. With no stored subscription for this id, the
      // check is skipped.
      if (subs.Count > 0 && subs.First().SubscriptionRenewals > subscriptionRenewal)
      {
        result = "Activation file version is invalid, please make sure you have selected the latest activation file";
        return result;
      }

      if (DateTime.Compare(expDate, now) <= 0)
      {
        result = "Invalid expiration date";
        return result;
      }

      if (StaticRoutines._build != build)
      {
        result = "Subscription renewal is not valid for " + StaticRoutines._build + " software.";
        return result;
      }

      if (StaticRoutines.IsCompatible(minimumVersion) == false)
      {
        result = "Subscription is not compatible with this software version, please update to the latest version";
        return result;
      }

      if (keyStart + keyEnd != activationKey)
      {
        result = "Invalid activation key. Please make sure you have selected the correct activation file";
        return result;
      }

      if (license.LicenseStatus == Subscription.Status.REVOKED && (revokedDate == "" || revokedDate == null || unrevokedDate == "" || unrevokedDate == null))
      {
        result = "Subscription is revoked, please create a new request";
        return result;
      }

      if (license.LicenseStatus == Subscription.Status.REVOKED && revokedDate != "" && revokedDate != null && unrevokedDate != "" && unrevokedDate != null)
      {
        try
        {
          DateTime unrevoked = DateTime.ParseExact(unrevokedDate, "dd/MM/yyyy H:mm:ss.ff", CultureInfo.InvariantCulture);
          DateTime revoked = DateTime.ParseExact(revokedDate, "dd/MM/yyyy H:mm:ss.ff", CultureInfo.InvariantCulture);

          if (DateTime.Compare(revoked, unrevoked) > 0)
          {
            result = "Subscription is revoked, please create a new request.";
            return result;
          }
        }
        catch (Exception ex)
        {
          App.log4Net.Error(ex.ToString());
          result = "Invalid unrevokation date, please contact support.";
          return result;
        }
      }

      return result;
    }

    /// <summary>
    /// Any exception in reading, Base64 decoding, decryption, parsing or validation is logged and
    /// shown as a single generic failure message.
    /// </summary>
    public static void ActivateLicense(string activationFile, License license)
    {

      try
      {
        string encryptedJson = File.ReadAllText(activationFile);

        byte[] bytes = Convert.FromBase64String(encryptedJson);

        string rawJson = RegistryRoutines.DecryptStringFromBytesAes(bytes);

        dynamic achievedSubscriptions = JsonConvert.DeserializeObject<dynamic>(rawJson);

        // The revoked list is read before validation, so a file without "Revoked Subscriptions"
        // fails even when everything else is valid.
        List<Subscription> revokedSubscriptions = achievedSubscriptions["Revoked Subscriptions"].ToObject<List<Subscription>>();


        string activationValidation = CanActivate(achievedSubscriptions, license);

        if (activationValidation == "")
        {
          Subscription subscription = new Subscription();
          string expirationDate = achievedSubscriptions["Expiration Date"];
          DateTime expDate = DateTime.ParseExact(expirationDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);

          // The JToken is converted through the dynamic assignment to the property's type. A value
          // that cannot convert throws and lands in the outer catch.
          subscription.SubscriptionId = achievedSubscriptions["SubscriptionId"];
          subscription.SubscriptionLicense = license;

          subscription.SubscriptionStatus = Subscription.Status.ACTIVATED;
          subscription.SubscriptionExpirationDate = expDate.AddHours(23).AddMinutes(59).AddSeconds(59);
          subscription.SubscriptionMinimumVersion = achievedSubscriptions["Subscription Minimum Version"];
          

          // The new subscription is written before the file's revocations are applied.
          RegistryRoutines.WriteSubscriptionToRegistry(subscription);

          RegistryRoutines.RevokeSubscriptions(revokedSubscriptions);

          MessageBox.Show("Activation Successful", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

          // The license DLL lives in the app data folder as <LicenseId>.dll. It is fetched from
          // the configured downloads URL only when it is absent, in a modal window after the
          // success message.
          if(File.Exists(StaticRoutines._appData + "\\" + license.LicenseId + ".dll") == false)
          {
            DownloadWindow dl = new DownloadWindow();
            dl.StartDownloadFile(Properties.Settings.Default.downloadsUrl + license.LicenseId + ".dll");
            dl.ShowDialog();
          }

        }
        else
        {
          MessageBox.Show(activationValidation, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
      catch (Exception ex)
      {
        App.log4Net.Error(ex.ToString());
        MessageBox.Show("Activation failed, process ran into an error.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    /// <summary>
    /// Mirrors ActivateLicense but validates with CanRenew and also stores the renewal count. That
    /// stored count is what later renewals are compared against, to reject older files.
    /// </summary>
    public static void RenewLicense(string activationFile, License license)
    {
      try
      {
        string encryptedJson = File.ReadAllText(activationFile);

        byte[] bytes = Convert.FromBase64String(encryptedJson);

        string rawJson = RegistryRoutines.DecryptStringFromBytesAes(bytes);

        dynamic achievedSubscriptions = JsonConvert.DeserializeObject<dynamic>(rawJson);

        List<Subscription> revokedSubscriptions = achievedSubscriptions["Revoked Subscriptions"].ToObject<List<Subscription>>();

        string renewValidation = CanRenew(achievedSubscriptions, license);

        if (renewValidation == "")
        {
          Subscription subscription = new Subscription();
          string expirationDate = achievedSubscriptions["Expiration Date"];
          DateTime expDate = DateTime.ParseExact(expirationDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);

          subscription.SubscriptionId = achievedSubscriptions["SubscriptionId"];
          subscription.SubscriptionLicense = license;
          subscription.SubscriptionStatus = Subscription.Status.ACTIVATED;
          subscription.SubscriptionExpirationDate = expDate.AddHours(23).AddMinutes(59).AddSeconds(59);
          subscription.SubscriptionMinimumVersion = achievedSubscriptions["Subscription Minimum Version"];

          try
          {
            // Parsed as in CanRenew, so a missing or invalid count is stored as 0.
            string renewals = achievedSubscriptions["SubscriptionRenewals"];
            subscription.SubscriptionRenewals = int.Parse(renewals);
          }
          catch (Exception ex)
          {
            subscription.SubscriptionRenewals = 0;
          }

          RegistryRoutines.WriteSubscriptionToRegistry(subscription);

          RegistryRoutines.RevokeSubscriptions(revokedSubscriptions);

          MessageBox.Show("Renewal Successful", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

          if (File.Exists(StaticRoutines._appData + "\\" + license.LicenseId + ".dll") == false)
          {
            DownloadWindow dl = new DownloadWindow();
            dl.StartDownloadFile(Properties.Settings.Default.downloadsUrl + license.LicenseId + ".dll");
            dl.ShowDialog();
          }
        }
        else
        {
          MessageBox.Show(renewValidation, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
      catch (Exception ex)
      {
        App.log4Net.Error(ex.ToString());
        MessageBox.Show("Renewal failed, process ran into an error.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }
}
