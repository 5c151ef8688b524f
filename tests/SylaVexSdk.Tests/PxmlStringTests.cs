/*
 * Checks the string-level PXML helpers with no network involved. PxmlStringBuilder wraps a body in
 * a root frame, and PxmlStringTokenizer reads the message id, password, ack result, signature,
 * attributes and element text back out of such strings. The shared JOB_REPORT string feeds the
 * signature and key-value tests. A truncated document checks that parse failures come back as
 * empty values rather than as exceptions.
 */
using System.Collections.Generic;
using SylaVex.Sdk.Pxml;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class PxmlStringTests
    {
        /// <summary>
        /// Two property elements with name/value attributes and one ascii text element, so this one
        /// string serves the signature, key-value, attribute and text tests below.
        /// </summary>
        const string JOB_REPORT = "<pxml><status><job type=\"ODV\"><property name=\"a\" value=\"1\"/>" +
                                  "<property name=\"b\" value=\"2\"/><ascii>TEXT</ascii></job></status></pxml>";

        [Fact]
        public void FrameCarriesIdAndPasswordAndAnAck()
        {
            string frame = PxmlStringBuilder.AddRootMsgFrame(42, "pw", "<ack result=\"success\"/>");

            Assert.Equal(42, PxmlStringTokenizer.GetMsgId(frame));
            // With a non-zero id, the expected reply id is the same as the id that was sent.
            Assert.Equal(42, PxmlStringTokenizer.GetMsgIdExpectedOnResponse(frame));
            Assert.Equal("pw", PxmlStringTokenizer.GetAttribute("pxml", "password", frame));
            Assert.True(PxmlStringTokenizer.IsAckSuccessMsg(frame));
        }

        [Fact]
        public void FrameWithoutIdOrPasswordLeavesThemOutAndExpectsReplyIdZero()
        {
            string frame = PxmlStringBuilder.AddRootMsgFrame(0, "", "<ack result=\"failure\"/>");

            // With id 0 and an empty password, the opening tag has no attributes at all: only the
            // XML declaration and a bare pxml element.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><pxml>", PxmlStringBuilder.RootMsgStart(0, ""));
            // A frame without an id reads back as PxmlComm.DONT_CARE_ID, yet the reply id it
            // expects is 0, so the two getters give different answers here.
            Assert.Equal(PxmlComm.DONT_CARE_ID, PxmlStringTokenizer.GetMsgId(frame));
            Assert.Equal(0, PxmlStringTokenizer.GetMsgIdExpectedOnResponse(frame));
            Assert.False(PxmlStringTokenizer.IsAckSuccessMsg(frame));
        }

        [Fact]
        public void SignatureStopsAtTheFirstElementWithAttributes()
        {
            // The path goes from status to job and stops at job, the first element carrying an
            // attribute, and then appends that type attribute; the pxml root is not part of the
            // result.
            Assert.Equal("status.job@type=\"ODV\"", PxmlStringTokenizer.GetMsgSignature(JOB_REPORT));
        }

        [Fact]
        public void KeyValueListsAttributesAndElementText()
        {
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } },
                         PxmlStringTokenizer.GetKeyValuePairsFromElementList("property", JOB_REPORT));
            // GetAttributes returns only the first property element's attributes, which is why the
            // b/2 pair is absent here.
            Assert.Equal(new Dictionary<string, string> { { "name", "a" }, { "value", "1" } },
                         PxmlStringTokenizer.GetAttributes("property", JOB_REPORT));
            Assert.Equal("TEXT", PxmlStringTokenizer.GetElemText("ascii", JOB_REPORT));
        }

        [Fact]
        public void InvalidXmlGivesEmptyResults()
        {
            string broken = "<pxml><status><job type=\"ODV\"";

            // The job tag is never closed, so each lookup meets invalid XML and returns an empty
            // string or an empty dictionary.
            Assert.Equal("", PxmlStringTokenizer.GetMsgSignature(broken));
            Assert.Equal("", PxmlStringTokenizer.GetAttribute("job", "type", broken));
            Assert.Empty(PxmlStringTokenizer.GetKeyValuePairsFromElementList("property", broken));
        }
    }
}
