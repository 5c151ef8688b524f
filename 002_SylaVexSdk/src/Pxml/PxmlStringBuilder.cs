using System;
using System.Security;

namespace SylaVex.Sdk.Pxml
{
    public class PxmlStringBuilder
    {

        /// <summary>
        /// Message ids and object ids come from ranges that do not overlap, so a random object id
        /// can never be mistaken for a request id.
        /// </summary>
        public const int MIN_RAND_MSG_ID = 1;
        public const int MAX_RAND_MSG_ID = 4000000;

        public const int MIN_RAND_OBJ_ID = 4000001;
        public const int MAX_RAND_OBJ_ID = 6000000;

        public static string AddRootMsgFrame(int msgId, string pw, string xmlContent)
        {
            return RootMsgStart(msgId, pw) + xmlContent + RootMsgEnd();
        }

        /// <summary>
        /// A uniqueId of 0 or below leaves out requestID. On the tokenizer side, such a message
        /// expects a reply with id 0.
        /// </summary>
        public static string RootMsgStart(int uniqueId, string pw)
        {
            string msgFrameHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><pxml";

            // optional
            if (uniqueId > 0)
            {
                msgFrameHeader += " requestID=\"" + uniqueId.ToString() + "\"";
            }

            //optional
            if (!String.IsNullOrEmpty(pw))
            {
                msgFrameHeader += " password=\"" + SecurityElement.Escape(pw) + "\"";
            }

            msgFrameHeader += ">";

            return msgFrameHeader;
        }

        public static string RootMsgEnd()
        {
            // add the end tag
            return "</pxml>";
        }

        // A PXML msg Id is any 32-bit number. It does not need to be sequential
        public static int GetRandomId()
        {
            Random r = new Random();
            // The upper bound of Random.Next is exclusive, so this returns ids 1 to 3,999,999.
            return r.Next(MIN_RAND_MSG_ID, MAX_RAND_MSG_ID);
        }

        // PXML uses id values specified in the XML msg for various object references, including data sets and calibration objects.
        public static int GetRandomObjectId()
        {
            // The results are 4,000,001 to 5,999,999. A new Random is created on every call.
            Random r = new Random();
            return r.Next(MIN_RAND_OBJ_ID, MAX_RAND_OBJ_ID);
        }


    }
}
