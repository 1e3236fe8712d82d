using System;
using System.Collections.Generic;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Settings of one licensed driver: the license server, the persistence key, the trial and
    /// the products whose driver ids the server may answer with.
    /// </summary>
    public sealed class LicenseConfig
    {
        /// <summary>Server address the script names are appended to (ends in "/").</summary>
        public string BaseUrl { get; set; }

        public string CheckScript { get; set; }

        public string ActivateScript { get; set; }

        /// <summary>Usage report script; empty turns reports off.</summary>
        public string ReportScript { get; set; }

        public string DriverVersion { get; set; }

        public string DriverClass { get; set; }

        public string DriverName { get; set; }

        /// <summary>Prefix of every stored value; drivers sharing it share one trial.</summary>
        public string PersistKey { get; set; }

        public int TrialHoursDefault { get; set; }

        /// <summary>Language of the texts ("en..." English, anything else Portuguese).</summary>
        public string Locale { get; set; }

        /// <summary>Products by the driver id the server answers with.</summary>
        public IDictionary<string, LicenseProduct> Products { get; set; } = new Dictionary<string, LicenseProduct>(StringComparer.Ordinal);

        /// <summary>Throws when the license could not work with these settings.</summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(BaseUrl)) throw new ArgumentException("LicenseConfig.BaseUrl is required.");
            if (string.IsNullOrWhiteSpace(CheckScript)) throw new ArgumentException("LicenseConfig.CheckScript is required.");
            if (string.IsNullOrWhiteSpace(ActivateScript)) throw new ArgumentException("LicenseConfig.ActivateScript is required.");
            if (string.IsNullOrWhiteSpace(PersistKey)) throw new ArgumentException("LicenseConfig.PersistKey is required.");
            if (Products == null || Products.Count == 0) throw new ArgumentException("LicenseConfig.Products needs at least one product.");
            foreach (var p in Products)
                if (p.Value == null || p.Value.Capabilities == null)
                    throw new ArgumentException("LicenseConfig product '" + p.Key + "' needs its capabilities.");
        }
    }

    /// <summary>One licensable product: its key and the capabilities a license for it grants.</summary>
    public sealed class LicenseProduct
    {
        /// <summary>Product key shown in the status; empty means the driver id.</summary>
        public string ProductKey { get; set; }

        /// <summary>Capability names (case-sensitive).</summary>
        public string[] Capabilities { get; set; } = new string[0];
    }

    /// <summary>What the license needs to know about the processor; the driver implements it.</summary>
    public interface ILicenseHost
    {
        string InstanceId { get; }

        string Mac { get; }

        string SystemVersion { get; }

        string SystemType { get; }

        string ProjectName { get; }
    }

    /// <summary>Snapshot of the license state, as StatusChanged and Status hand it out.</summary>
    public sealed class LicenseStatus
    {
        public bool IsValid { get; set; }

        public bool IsTrial { get; set; }

        public string Summary { get; set; }

        public string Detail { get; set; }

        /// <summary>Summary, detail and update notice in one line.</summary>
        public string Text { get; set; }

        public DateTime UpdatedAt { get; set; }

        public int TrialHoursLeft { get; set; }

        public string LicenseType { get; set; }

        public string LicensedDriverId { get; set; }

        public string ProductKey { get; set; }

        public string LicenseTarget { get; set; }

        public bool IsGlobal { get; set; }

        public string[] Capabilities { get; set; }

        /// <summary>Text with the time of the last update in front.</summary>
        public string StatusText { get; set; }
    }
}
