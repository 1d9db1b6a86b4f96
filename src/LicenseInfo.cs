/*
 * Holds the fields of a license record and the outcome of checking one, including which files were
 * examined and any errors collected.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    internal sealed class LicenseInfo
    {
        public string product { get; set; }
        public string licenseId { get; set; }
        public string customer { get; set; }
        public string issuer { get; set; }
        public string hwid { get; set; }
        public string[] hwids { get; set; }
        public string[] features { get; set; }
        public string issued { get; set; }
        public string expires { get; set; }
        public string signature { get; set; }
        public string sourcePath { get; set; }
    }

    internal sealed class LicenseCheckResult
    {
        /// <summary>
        /// Defaults to false, so a result counts as failed unless code sets it explicitly.
        /// </summary>
        public bool Ok;
        public string Message;
        public LicenseInfo License;
        /// <summary>
        /// Both lists start empty rather than null, so entries can be added without a null check.
        /// </summary>
        public List<string> CheckedFiles = new List<string>();
        public List<string> Errors = new List<string>();
    }

}
