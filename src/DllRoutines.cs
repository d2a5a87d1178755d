/*
 * Wraps a device library that is decrypted and loaded at run time, reaching its Device.Main type
 * only through reflection by method name. Each getter falls back to a default (an empty list,
 * null, 0, false or Other) when the library failed to load or lacks the method. GetVersion decides
 * whether progress events are subscribed and which routing rule Encrypt applies. Library progress
 * is mirrored into notifying properties for binding. Files with a supported document extension can
 * be password-protected locally with PdfSharp instead of going to the library.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
namespace PELSARA.EncryptionTool
{
    public class DllRoutines : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These three wrapper properties raise PropertyChanged under their own names. The backing
        /// properties max, progress and percentage below do not, so a value written straight to
        /// them is not seen by bindings.
        /// </summary>
        public long maxPropertyChanged
        {
            get { return max; }
            set
            {
                max = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(maxPropertyChanged)));
            }
        }

        public long progressPropertyChanged
        {
            get { return progress; }
            set
            {
                progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(progressPropertyChanged)));
            }
        }

        public string percentagePropertyChanged
        {
            get { return percentage; }
            set
            {
                percentage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(percentagePropertyChanged)));
            }
        }


        /// <summary>
        /// max starts at 1, so the ratio in OnDllPropertyChanged is defined before any maximum is
        /// set; a max of 0 gives an infinite or NaN double rather than an exception.
        /// </summary>
        public long max { get; set; } = 1;
        public long progress { get; set; } = 0;
        public string percentage { get; set; } = "0%...";

        /// <summary>
        /// Both stay null when the path is empty, the file is missing or loading fails; each
        /// reflective call then throws inside its try and returns its default.
        /// </summary>
        public Type type = null;

        public object classInstance = null;


        public enum DeviceType
        {
            Videoplayer,
            Audioplayer,
            Other
        }
        public DllRoutines(string dllFile)
        {
            if (dllFile != string.Empty && File.Exists(dllFile))
            {
                try
                {

                    // Device.Main needs a public parameterless constructor for
                    // Activator.CreateInstance. If the type is missing, GetType returns null,
                    // CreateInstance throws, and the error is only logged.
                    Assembly assembly = Assembly.Load(StaticRoutines.DecryptDLL(dllFile));
                    type = assembly.GetType("Device.Main");

                    classInstance = Activator.CreateInstance(type);

                    // Only libraries above version 5 are subscribed to; GetVersion returns 0 on
                    // failure, so older or broken libraries get no progress events.
                    if (GetVersion() > 5)
                    {
                        var eventInfo = type.GetEvent("PropertyChanged");
                        if (eventInfo != null)
                        {
                            try
                            {
                                // GetMethod by name finds only public methods, so
                                // OnDllPropertyChanged must stay public. CreateDelegate also needs
                                // the event's handler type to match (object,
                                // PropertyChangedEventArgs); otherwise it throws and the failure
                                // is only logged.
                                var method = typeof(DllRoutines).GetMethod(nameof(OnDllPropertyChanged));
                                var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
                                eventInfo.AddEventHandler(classInstance, handler);

                            }
                            catch (Exception ex)
                            {
                                App.log4Net.Error(ex.ToString());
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
        /// Ignores which property changed and re-reads progress from the library; for example,
        /// progress 250 with max 1000 gives 0.25, which formats as "25.0%..." in an English
        /// culture.
        /// </summary>
        public void OnDllPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            progressPropertyChanged = GetProgress();
            percentagePropertyChanged = string.Format("{0:P1}", (double)progressPropertyChanged / max) + "...";
        }

        /// <summary>
        /// The type and classInstance parameters shadow the fields: the reflective Encrypt call
        /// uses the parameters, while the version, device-type and format checks use the fields.
        /// Below version 7, only one named license routes supported document extensions to
        /// EncryptDocuments; from version 7 on, only Videoplayer devices do. Extensions are
        /// compared lower-cased with their dot, so ".PDF" is looked up as ".pdf". Library
        /// exceptions arrive wrapped in TargetInvocationException and are not caught here.
        /// </summary>
        public void Encrypt(Type type, object classInstance, string licenseName, FileInfo sourceFileInfo, string destinationFilePath, byte[] privateKey, string pdfPassword)
        {
            if (GetVersion() < 7)
            {
                if (licenseName == "EnvisionCSeries")
                {
                    if (GetSupportedDocumentFormats().Contains(sourceFileInfo.Extension.ToLower()))
                    {
                        EncryptDocuments(sourceFileInfo, destinationFilePath, pdfPassword);
                    }
                    else
                    {
                        MethodInfo encrypt = type.GetMethod("Encrypt");
                        encrypt.Invoke(classInstance, new object[] { sourceFileInfo, destinationFilePath, privateKey });
                    }
                }
                else
                {
                    MethodInfo encrypt = type.GetMethod("Encrypt");
                    encrypt.Invoke(classInstance, new object[] { sourceFileInfo, destinationFilePath, privateKey });
                }
            }
            else
            {
  
                if (GetDeviceType() == DeviceType.Videoplayer)
                {
                    if (GetSupportedDocumentFormats().Contains(sourceFileInfo.Extension.ToLower()))
                    {
                        EncryptDocuments(sourceFileInfo, destinationFilePath, pdfPassword);
                    }
                    else
                    {
                        MethodInfo encrypt = type.GetMethod("Encrypt");
                        encrypt.Invoke(classInstance, new object[] { sourceFileInfo, destinationFilePath, privateKey });
                    }
                }
                else
                {
                    MethodInfo encrypt = type.GetMethod("Encrypt");
                    encrypt.Invoke(classInstance, new object[] { sourceFileInfo, destinationFilePath, privateKey });
                }

            }
        }

        /// <summary>
        /// Opens the source with PdfReader, sets the trimmed password as the user password so that
        /// the saved copy needs it to open, and saves to the destination path. A null password
        /// throws at Trim, and every exception is passed on to the caller.
        /// </summary>
        public void EncryptDocuments(FileInfo sourceFileInfo, string destinationFilePath, string password)
        {
            try
            {
                // Load and set password on existing PDF
                PdfSharp.Pdf.PdfDocument document = PdfReader.Open(sourceFileInfo.FullName);
                PdfSecuritySettings security = document.SecuritySettings;
                security.UserPassword = password.Trim();
                document.Save(destinationFilePath);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Forces a finished state: max and progress are both set to 1, and percentage reads
        /// "100.0%..." in an English culture.
        /// </summary>
        public void SetProgressComplete()
        {
            maxPropertyChanged = 1;
            progressPropertyChanged = 1;
            percentagePropertyChanged = string.Format("{0:P1}",1 ) + "...";
        }
        /// <summary>
        /// Each wrapper below looks its method up by name on every call and invokes it with no
        /// arguments. A null type, a missing method, a library exception or a wrong return type is
        /// swallowed, and the preset default is returned; here that default is an empty list.
        /// </summary>
        public List<string> GetSupportedAudioFormats()
        {
            List<string> audioFormats = new List<string>();

            try
            {
                audioFormats = (List<string>)type.GetMethod("GetSupportedAudioFormats").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return audioFormats;

        }

        public List<string> GetSupportedVideoFormats()
        {
            List<string> videoFormats = new List<string>();

            try
            {
                videoFormats = (List<string>)type.GetMethod("GetSupportedVideoFormats").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return videoFormats;

        }

        public List<string> GetSupportedImageFormats()
        {
            List<string> imageFormats = new List<string>();

            try
            {
                imageFormats = (List<string>)type.GetMethod("GetSupportedImageFormats").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return imageFormats;

        }

        public List<string> GetSupportedDocumentFormats()
        {
            List<string> documentFormats = new List<string>();

            try
            {
                documentFormats = (List<string>)type.GetMethod("GetSupportedDocumentFormats").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return documentFormats;

        }
        /// <summary>
        /// Unlike the other wrappers, this one logs its failure; the caller then receives null.
        /// </summary>
        public byte[] GetPrivateKey()
        {
            byte[] privateKey = null;

            try
            {
                privateKey = (byte[])type.GetMethod("GetPrivateKey").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }

            return privateKey;

        }

        /// <summary>
        /// On any failure, the key passed in comes back unchanged.
        /// </summary>
        public byte[] SaltPrivateKey(byte[] privateKey)
        {
            try
            {
                privateKey = (byte[])type.GetMethod("SaltPrivateKey").Invoke(classInstance, new object[] { privateKey });
            }
            catch (Exception ex)
            {
            }

            return privateKey;

        }

        public long GetProgress()
        {
            long progress = 0;

            try
            {
                progress = (long)type.GetMethod("GetProgress").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return progress;

        }

        public bool GetPaused()
        {
            bool paused = false;

            try
            {
                paused = (bool)type.GetMethod("GetPaused").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return paused;

        }

        /// <summary>
        /// Pause, Cancel and Resume silently ignore a missing method or a library error.
        /// </summary>
        public void Pause()
        {
            try
            {
                type.GetMethod("Pause").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }
        }

        public void Cancel()
        {
            try
            {
                type.GetMethod("Cancel").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }
        }

        public void Resume()
        {
            try
            {
                type.GetMethod("Resume").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A result of 0 means either that the call failed or that the library reported 0. Either
        /// way, the constructor skips event subscription and Encrypt takes its pre-version-7 path.
        /// </summary>
        public int GetVersion()
        {
            int version = 0;

            try
            {
                version = (int)type.GetMethod("GetVersion").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return version;

        }
        public int GetLicenseId()
        {
            int licenseId = 0;

            try
            {
                licenseId = (int)type.GetMethod("GetLicenseId").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return licenseId;

        }

        public string GetName()
        {
            string softwareName = string.Empty;

            try
            {
                softwareName = (string)type.GetMethod("GetName").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return softwareName;

        }

        /// <summary>
        /// Callers receive 0 instead of an error when the library does not answer.
        /// </summary>
        public int GetFileNameLengthLimit()
        {
            int fileNameLengthLimit = 0;

            try
            {
                fileNameLengthLimit = (int)type.GetMethod("GetFileNameLengthLimit").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return fileNameLengthLimit;

        }

        /// <summary>
        /// Falls back to Other, which on Encrypt's version 7 path sends every file to the library's
        /// own Encrypt.
        /// </summary>
        public DeviceType GetDeviceType()
        {
            DeviceType deviceType = DeviceType.Other;

            try
            {
                deviceType = (DeviceType)type.GetMethod("GetDeviceType").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return deviceType;

        }

        public bool GetStructureSupported()
        {

            bool structureSupported = false;
            try
            {
                structureSupported = (bool)type.GetMethod("GetStructureSupported").Invoke(classInstance, new object[] { });
            }
            catch (Exception ex)
            {
            }

            return structureSupported;

        }
        /// <summary>
        /// Reports corrupt unless the loaded type exposes a public GetVersion method, without ever
        /// calling it. With a null type, the lookup throws, which also leaves the result true.
        /// </summary>
        public bool IsCorrupt()
        {

            bool isCorrupt = true;

            try
            {
                MethodInfo methodInfo = type.GetMethod("GetVersion");

                if (methodInfo != null)
                {
                    isCorrupt = false;
                }
            }
            catch (Exception ex)
            {
            }

            return isCorrupt;
        }
    }
}
