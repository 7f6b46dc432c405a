using System;
using System.Collections.Generic;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Mail-host domains shared by unrelated people ("gmail.com" is nobody's organisation), so
    /// the sweep never pools senders, or judges an organisation, by them.
    /// </summary>
    public static class SweepGenericDomains
    {
        private static readonly HashSet<string> Hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gmail", "googlemail", "hotmail", "outlook", "live", "msn", "yahoo", "ymail", "aol",
            "icloud", "me", "mac", "protonmail", "proton", "pm", "gmx", "mail", "email",
            "fastmail", "zoho", "yandex", "btinternet", "sky", "virginmedia", "talktalk",
            "comcast", "verizon"
        };

        /// <summary>True for a mail host's domain, judged by its first label ("yahoo.co.uk" is generic).</summary>
        public static bool IsGeneric(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return false;
            }

            string trimmed = domain.Trim().TrimStart('@');
            int dot = trimmed.IndexOf('.');
            return Hosts.Contains(dot > 0 ? trimmed.Substring(0, dot) : trimmed);
        }
    }
}
