/*
 * Tests DataDiscovery.GetSensitiveInfo. It runs every regular expression of a profile over a text
 * and returns the names of the patterns that matched, which it also writes into the entities ref
 * string. It appends one <p> entry per match to the findings ref string and reports success or the
 * error message in ErrorDetail.
 */
using System.Collections.Generic;
using DDEngine;
using XMLManager;
using Xunit;

namespace LansaZo.Tests
{
    public class DataDiscoveryTests
    {
        /// <summary>
        /// The arguments come in name and expression pairs; an odd count makes the last pair read
        /// past the end of the array and throw.
        /// </summary>
        private static DataDiscovery Discovery(params string[] nameAndExpression)
        {
            Profile profile = new Profile();
            for (int i = 0; i < nameAndExpression.Length; i += 2)
            {
                profile.Patterns.Add(new Pattern { Name = nameAndExpression[i], Expression = nameAndExpression[i + 1] });
            }
            return new DataDiscovery(profile);
        }

        [Fact]
        public void EachPatternFoundIsNamedOnceAndEveryMatchIsAFinding()
        {
            DataDiscovery discovery = Discovery("SSN", @"\d{3}-\d{2}-\d{4}", "Email", @"\w+@\w+\.com", "IBAN", @"DE\d{20}");
            ErrorDetail err = new ErrorDetail();
            string entities = "old";
            string findings = "";

            // Both SSNs and the mail address match and IBAN finds nothing, so each name appears
            // once in pattern order as "SSN,Email" and replaces the old entities; findings get
            // three entries in match order.
            string result = discovery.GetSensitiveInfo("ids 123-45-6789 and 987-65-4321, mail a@b.com", ref err, ref entities, ref findings);

            Assert.True(err.bIsSuccess);
            Assert.Equal("SSN,Email", result);
            Assert.Equal("SSN,Email", entities);
            Assert.Equal("<ps><p><n>SSN</n><v>123-45-6789</v></p><p><n>SSN</n><v>987-65-4321</v></p><p><n>Email</n><v>a@b.com</v></p></ps>", findings);
        }

        [Fact]
        public void LaterScanJoinsEarlierFindingsWithMarkupEscaped()
        {
            DataDiscovery discovery = Discovery("Tag", @"<x>\s+\d");
            ErrorDetail err = new ErrorDetail();
            string entities = "";
            string findings = "<ps><p><n>SSN</n><v>123-45-6789</v></p></ps>";

            // The match is "<x>", a newline and "7"; it is stored as "&lt;x&gt; 7", so the
            // whitespace became one space and the markup was escaped, and the new entry goes
            // inside the existing <ps> after the earlier one.
            discovery.GetSensitiveInfo("a <x>\n7 b", ref err, ref entities, ref findings);

            Assert.Equal("<ps><p><n>SSN</n><v>123-45-6789</v></p><p><n>Tag</n><v>&lt;x&gt; 7</v></p></ps>", findings);
        }

        [Fact]
        public void TextWithoutMatchSucceedsAndLeavesFindingsAlone()
        {
            DataDiscovery discovery = Discovery("SSN", @"\d{3}-\d{2}-\d{4}");
            ErrorDetail err = new ErrorDetail();
            string entities = "SSN";
            string findings = "<ps><p><n>SSN</n><v>123-45-6789</v></p></ps>";

            // A text with no match still succeeds: the result and the entities become empty, but
            // findings from an earlier scan stay as they were.
            string result = discovery.GetSensitiveInfo("nothing here", ref err, ref entities, ref findings);

            Assert.True(err.bIsSuccess);
            Assert.Equal("", result);
            Assert.Equal("", entities);
            Assert.Equal("<ps><p><n>SSN</n><v>123-45-6789</v></p></ps>", findings);
        }

        [Fact]
        public void PatternThatIsNotARegularExpressionFailsTheScan()
        {
            DataDiscovery discovery = Discovery("SSN", @"\d{3}-\d{2}-\d{4}", "Broken", "(unclosed");
            ErrorDetail err = new ErrorDetail();
            string entities = "";
            string findings = "";

            // One expression that does not compile fails the whole scan even though SSN would
            // match: the error names that pattern, and nothing is returned or recorded.
            string result = discovery.GetSensitiveInfo("123-45-6789", ref err, ref entities, ref findings);

            Assert.False(err.bIsSuccess);
            Assert.Contains("Broken", err.strErrorMessage);
            Assert.Equal("", result);
            Assert.Equal("", findings);
        }
    }
}
