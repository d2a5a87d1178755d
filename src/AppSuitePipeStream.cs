/*
 * Bridges to a separate companion application. It can send one line over a local named pipe and
 * wait for one reply, or launch the companion executable with a signed, time-limited token on its
 * command line. It can also check that the executable exists and otherwise offer to open an
 * installer link. GenerateAuthToken and TokenValidator share one HMAC-SHA256 scheme and secret, so
 * a token validates only if both sides build the "email:expiry" payload identically.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace PELSARA.EncryptionTool
{
    public class AppSuitePipeStream
    {
        private const string _pipeName = "AppSuitePipe";
        /// <summary>
        /// Set by IsAppSuiteInstalled; it stays false until that method has run.
        /// </summary>
        public static bool _appSuiteInstalled = false;
        private static string _appSuitePath = @"C:\Program Files\Fabrikam Works\AppSuite\AppSuite.exe";

        private const string SharedSecret = "YOUR_SHARED_SECRET";

        public async Task SendMessageAsync(string message)
        {
            // ConnectAsync with a timeout throws TimeoutException if no server accepts within 3000
            // ms, and that exception reaches the caller. AutoFlush pushes the line onto the pipe
            // before the reply is awaited, so the write cannot sit in a buffer while both ends
            // wait.
            using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                await client.ConnectAsync(3000); // Wait up to 3 seconds

                using (var reader = new StreamReader(client, Encoding.UTF8))
                using (var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true })
                {
                    await writer.WriteLineAsync(message);

                    string response = await reader.ReadLineAsync();
                }
            }
        }

        public static bool LaunchAppSuite()
        {
            string userEmail = "";
            // A null or empty email is replaced by the literal "signin", so the token always
            // carries a non-empty identity.
            if (string.IsNullOrEmpty(StaticRoutines._user.UserEmail))
            {
                userEmail = "signin";
            }
            else
            {
                userEmail = StaticRoutines._user.UserEmail;
            }
            
            // Every whitespace character becomes ⧝ so that the name stays a single command-line
            // token; for example, "My Product" becomes "My⧝Product".
            string productName = Regex.Replace(StaticRoutines._softwareName.Trim(), @"\s", "⧝");

              
            string token = GenerateAuthToken(userEmail, 60);
            string args = $"--productName={productName} --token={token}";
            try
            {
                // Any failure to start the executable, such as a missing file, is logged and
                // reported as false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _appSuitePath,
                    Arguments = args,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                return false;
            }


        }

        /// <summary>
        /// For email E and expiry T (Unix seconds, now plus expiresInMinutes), the signed payload
        /// is "E:T". The token is Base64(E).Base64(T).Base64(signature), and since the signature is
        /// already Base64 it is encoded twice. Base64 never contains '.', so the token always
        /// splits into exactly three parts.
        /// </summary>
        public static string GenerateAuthToken(string userEmail, int expiresInMinutes = 60)
        {
            DateTimeOffset expiresAt = DateTimeOffset.UtcNow.AddMinutes(expiresInMinutes);

            long expiresAtUnix = expiresAt.ToUnixTimeSeconds();

            // Payload is email + timestamp
            string payload = $"{userEmail}:{expiresAtUnix}";

            // Create HMAC signature using SHA256
            string signature = ComputeHmacSha256(payload, SharedSecret);

            // Combine and Base64 encode
            string token = $"{Base64Encode(userEmail)}.{Base64Encode(expiresAtUnix.ToString())}.{Base64Encode(signature)}";

            return token;
        }

        private static string ComputeHmacSha256(string data, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] messageBytes = Encoding.UTF8.GetBytes(data);
            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(messageBytes);
                return Convert.ToBase64String(hash);
            }
        }

        private static string Base64Encode(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }


        /// <summary>
        /// Sets the static flag from a plain file check of the fixed install path and, when the
        /// file is absent, asks the user whether to install.
        /// </summary>
        public void IsAppSuiteInstalled()
        {
            _appSuiteInstalled = File.Exists(_appSuitePath);
            if (!_appSuiteInstalled)
            {
                PromptUserToInstallAppSuite();
            }

        }

        private void PromptUserToInstallAppSuite()
        {
            var result = MessageBox.Show(
               "AppSuite is not installed on your computer.\nWould you like to install AppSuite?",
               "AppSuite not found",
               MessageBoxButton.YesNo,
               MessageBoxImage.Question
           );

            if (result == MessageBoxResult.Yes)
            {
                InstallAppSuite();
            }


        }

        public void InstallAppSuite()
        {
            string setupExePath = @"https://downloads.example/appsuite-setup.exe";
            // The path is an absolute URL, so File.Exists is false but the well-formed URI check
            // passes; with UseShellExecute, the shell hands the link to the system's default
            // handler.
            if (File.Exists(setupExePath) || Uri.IsWellFormedUriString(setupExePath, UriKind.Absolute))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = setupExePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to launch installer:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Installer not found. Please contact support.", "Installer Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        public static class TokenValidator
        {
            /// <summary>
            /// Reverses GenerateAuthToken and returns the email only if the signature matches and
            /// the expiry has not passed. A token stays valid through its expiry second, since only
            /// now &gt; expiration rejects it. A part that is not valid Base64 makes
            /// FromBase64String throw FormatException instead of returning null, and a null token
            /// throws at Split.
            /// </summary>
            public static string ValidateToken(string token)
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3) return null;

                string userEmail = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                string expiresAtStr = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                string signature = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));

                // Reconstruct payload and verify signature
                string payload = $"{userEmail}:{expiresAtStr}";
                // This must produce exactly what the outer ComputeHmacSha256 produces when
                // signing, or every genuine token would fail here.
                string expectedSignature = TokenGeneratorHelper.ComputeHmacSha256(payload, SharedSecret);

                if (signature != expectedSignature)
                    return null;

                if (!long.TryParse(expiresAtStr, out long expiration))
                    return null;

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (now > expiration)
                    return null; // expired

                return userEmail;
            }
        }

        // Helper class to reuse HMAC logic
        public static class TokenGeneratorHelper
        {
            /// <summary>
            /// Keys HMAC-SHA256 with the UTF-8 secret bytes, hashes the UTF-8 data and returns the
            /// 32-byte digest as a 44-character Base64 string.
            /// </summary>
            public static string ComputeHmacSha256(string data, string key)
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                byte[] messageBytes = Encoding.UTF8.GetBytes(data);
                using (var hmac = new HMACSHA256(keyBytes))
                {
                    byte[] hash = hmac.ComputeHash(messageBytes);
                    return Convert.ToBase64String(hash);
                }
            }
        }

    }
}
