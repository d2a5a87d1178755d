/*
 * Describes a license for the Encryption Tool; it is serialized with Newtonsoft.Json and bound to
 * the UI through INotifyPropertyChanged. Each of the three properties ending in PropertyChanged
 * sets a backing property and raises a notification under its own name. Bindings to such a wrapper
 * therefore refresh, while direct writes to the backing property stay silent. Expiration date,
 * status and minimum version carry JsonIgnore and are left out of the JSON.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;

namespace PELSARA.EncryptionTool
{
    public class License : INotifyPropertyChanged
    {
        /// <summary>
        /// Newtonsoft serializes public fields by default, so this field and the format lists below
        /// are written to JSON along with the properties.
        /// </summary>
        public DllRoutines.DeviceType DeviceType;

        public Software LicenseSoftware { get; set; }

        public string LicenseId { get; set; }

        public string LicenseName { get; set; }
        public string LicenseDescription { get; set; }

        [JsonIgnore]
        public string LicenseExpirationDate { get; set; }
        [JsonIgnore]
        public string LicenseExpirationDatePropertyChanged
        {
            get
            {
                return LicenseExpirationDate;
            }
            set
            {
                LicenseExpirationDate = value;
                if (PropertyChanged != null)
                {
                    // The notification carries the wrapper's name, not LicenseExpirationDate, so
                    // only bindings that target the wrapper see the update.
                    PropertyChanged(this, new PropertyChangedEventArgs("LicenseExpirationDatePropertyChanged"));
                }
            }
        }
        [JsonIgnore]
        public Subscription.Status LicenseStatus { get; set; }
        [JsonIgnore]
        public Subscription.Status LicenseStatusPropertyChanged
        {
            get
            {
                return LicenseStatus;
            }
            set
            {
                LicenseStatus = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("LicenseStatusPropertyChanged"));
                }
            }
        }
        [JsonIgnore]
        public string LicenseMinimumVersion { get; set; }

        public int LicenseDllVersion { get; set; } = 0;

        public string LicenseDllVersionString { get; set; } = String.Empty;

        /// <summary>
        /// Unlike the other two wrappers, this one has no JsonIgnore, so the JSON holds both it and
        /// LicenseDllVersionString with the same value.
        /// </summary>
        public string LicenseDllVersionStringPropertyChanged
        {
            get
            {
                return LicenseDllVersionString;
            }
            set
            {
                LicenseDllVersionString = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("LicenseDllVersionStringPropertyChanged"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public List<string> supportedVideoFormats = new List<string>();
        public List<string> supportedAudioFormats = new List<string>();
        public List<string> supportedImageFormats = new List<string>();
        public List<string> supportedDocumentFormats = new List<string>();

        public bool structureSupported = false;

        /// <summary>
        /// The defaults describe an inactive license with id "0" for software id 1 and minimum
        /// version 0.0.0.0. Setting LicenseStatus here raises no notification because it bypasses
        /// the wrapper.
        /// </summary>
        public License ()
        {
            LicenseSoftware = new Software() { SoftwareId = 1, SoftwareName = "Encryption Tool", SoftwareDescription = "" };
            LicenseId = "0";
            LicenseStatus = Subscription.Status.INACTIVE;
            LicenseMinimumVersion = "0.0.0.0";
        }
    }
}
