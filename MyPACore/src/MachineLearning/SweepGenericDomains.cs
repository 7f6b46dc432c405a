using MyPA.Contacts;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Mail-host domains shared by unrelated people ("gmail.com" is nobody's organisation), so
    /// the sweep never pools senders, or judges an organisation, by them.
    /// </summary>
    public static class SweepGenericDomains
    {
        /// <summary>
        /// True for a mail host's domain, judged by its first label as the contact book judges it
        /// ("yahoo.co.uk" is generic).
        /// </summary>
        public static bool IsGeneric(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return false;
            }

            string trimmed = domain.Trim().TrimStart('@');
            int dot = trimmed.IndexOf('.');
            return ContactNameGuess.MailHosts.Contains(dot > 0 ? trimmed.Substring(0, dot) : trimmed);
        }
    }
}
