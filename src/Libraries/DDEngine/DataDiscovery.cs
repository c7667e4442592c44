using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// Looks for the patterns of a profile in a text.
    /// </summary>
    public class DataDiscovery
    {
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(30);

        private readonly List<KeyValuePair<string, Regex>> m_Patterns = new List<KeyValuePair<string, Regex>>();
        private readonly string m_strPatternError = string.Empty;

        public DataDiscovery(Profile profile)
        {
            if (profile == null)
            {
                m_strPatternError = "No profile given.";
                return;
            }

            foreach (Pattern pattern in profile.Patterns ?? new List<Pattern>())
            {
                try
                {
                    m_Patterns.Add(new KeyValuePair<string, Regex>(pattern.Name, new Regex(pattern.Expression, RegexOptions.None, MatchTimeout)));
                }
                catch (ArgumentException ex)
                {
                    m_strPatternError = "Pattern '" + pattern.Name + "' cannot be used: " + ex.Message;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs every pattern over the text. Returns the names of the patterns found, each once and
        /// comma-separated, and puts the same into entities. Appends one
        /// &lt;p&gt;&lt;n&gt;name&lt;/n&gt;&lt;v&gt;matched text&lt;/v&gt;&lt;/p&gt; per match to findings, inside a
        /// &lt;ps&gt;...&lt;/ps&gt; wrapper; the name and text are XML-escaped and line breaks become spaces,
        /// so a finding cannot break the one-line record it ends up in. When the scan cannot run,
        /// err.bIsSuccess is false, entities is emptied and findings is left as it was.
        /// </summary>
        public string GetSensitiveInfo(string text, ref ErrorDetail err, ref string entities, ref string findings)
        {
            if (err == null)
            {
                err = new ErrorDetail();
            }
            entities = string.Empty;

            if (!string.IsNullOrEmpty(m_strPatternError))
            {
                err.bIsSuccess = false;
                err.strErrorMessage = m_strPatternError;
                return string.Empty;
            }

            List<string> names = new List<string>();
            StringBuilder found = new StringBuilder();
            try
            {
                foreach (KeyValuePair<string, Regex> pattern in m_Patterns)
                {
                    foreach (Match match in pattern.Value.Matches(text ?? string.Empty))
                    {
                        if (match.Length == 0)
                        {
                            continue;
                        }
                        if (!names.Contains(pattern.Key))
                        {
                            names.Add(pattern.Key);
                        }
                        found.Append("<p><n>").Append(Escape(pattern.Key)).Append("</n><v>").Append(Escape(match.Value)).Append("</v></p>");
                    }
                }
            }
            catch (RegexMatchTimeoutException ex)
            {
                err.bIsSuccess = false;
                err.strErrorMessage = "Pattern '" + ex.Pattern + "' took too long on this text.";
                return string.Empty;
            }

            if (found.Length > 0)
            {
                string body = findings ?? string.Empty;
                if (body.EndsWith("</ps>", StringComparison.Ordinal))
                {
                    body = body.Substring(0, body.Length - "</ps>".Length);
                }
                if (!body.StartsWith("<ps>", StringComparison.Ordinal))
                {
                    body = "<ps>" + body;
                }
                findings = body + found + "</ps>";
            }

            entities = string.Join(",", names);
            err.bIsSuccess = true;
            err.strErrorMessage = string.Empty;
            return entities;
        }

        private static string Escape(string value)
        {
            return SecurityElement.Escape(value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
