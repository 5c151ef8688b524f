/*
 * Pulls individual facts out of PXML message strings with a forward-only XmlReader, such as an
 * element's attributes or text, the element at a given position, a short signature of the message
 * body, and the numeric requestID on the pxml root element. Each helper builds its own reader over
 * the string and swallows any parsing exception, returning false, an empty string or an empty
 * dictionary instead. The id helpers are built on GetAttribute and use PxmlComm.DONT_CARE_ID (-1)
 * to mean no id, which PxmlComm relies on to route solicited and unsolicited frames.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace SylaVex.Sdk.Pxml
{
    public class PxmlStringTokenizer
    {
        //////////////////////////////
        public static bool HasAttributes(string elemName, string xmlStr)
        {
            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));

                // Only the first element with this name in document order is checked; later ones
                // are ignored.
                if (reader.ReadToFollowing(elemName))
                {
                    return reader.HasAttributes;
                }
            }
            catch (Exception)
            {
                // invalid xml, etc...
            }

            return false;
        }
        //////////////////////////////
        public static string GetAttribute(string elemName, string attributeName, string xmlStr)
        {
            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));

                if (reader.ReadToFollowing(elemName))
                {
                    if (reader.HasAttributes)
                    {
                        // XmlReader.GetAttribute gives null, not an empty string, when the
                        // attribute is absent, so callers should test with IsNullOrEmpty as
                        // GetMsgId does.
                        return reader.GetAttribute(attributeName);
                    }
                }
            }
            catch (Exception)
            {
                // invalid xml, etc...
            }

            return "";
        }
        //////////////////////////////
        public static string GetElemText(string elemName, string xmlStr)
        {
            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));

                if (reader.ReadToFollowing(elemName))
                {
                    // An element holding child elements makes ReadElementContentAsString throw,
                    // which the catch turns into an empty string.
                    return reader.ReadElementContentAsString();
                }
            }
            catch (Exception)
            {
                // invalid xml, etc...
            }

            return "";
        }


        public static Dictionary<string, string> GetAttributes(string elementName, string xmlStr)
        {
            Dictionary<string, string> kvPairs = new Dictionary<string, string>();

            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));

                if (reader.ReadToFollowing(elementName))
                {
                    if (reader.HasAttributes)
                    {
                        for (int i = 0; i < reader.AttributeCount; i++)
                        {
                            reader.MoveToAttribute(i);
                            // Attribute names are unique within well-formed XML, so Add does not
                            // meet duplicates here.
                            kvPairs.Add(reader.Name, reader.Value);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // invalid xml, etc...
            }

            return kvPairs;
        }

        public static string GetElementNameAtLevel(int level, string xmlStr)
        {
            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));
                reader.MoveToContent();
                // The count goes up for each element met in document order, not per nesting depth:
                // in "<a><b/><c/></a>" level 0 gives "a", 1 gives "b" and 2 gives "c".
                int lvlCnt = -1;

                do
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            lvlCnt++;
                            if (lvlCnt == level)
                            {
                                return reader.Name;
                            }
                            break;

                    }
                } while (reader.Read());
            }
            catch (Exception)
            {
                // invalid xml, etc...
            }

            return "";
        }

        public static Dictionary<string, string> GetKeyValuePairsFromElementList(string elemName, string xmlStr)
        {
            Dictionary<string, string> kvPairs = new Dictionary<string, string>();


            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));

                while (reader.ReadToFollowing(elemName))
                {
                    if (reader.HasAttributes)
                    {
                        if (reader.AttributeCount >= 2)
                        {
                            // The first attribute's value becomes the key and the second's the
                            // value, so "<item name="x" value="1"/>" adds x to 1; a repeated key
                            // makes Add throw and the catch returns the pairs gathered so far.
                            kvPairs.Add(reader[0], reader[1]);
                        }

                    }

                }
            }
            catch (Exception)
            {
                // invalid xml, etc...
            }



            return kvPairs;

        }

        public static string GetMsgSignature(string xmlStr)
        {
            string sig = "";

            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(xmlStr));
                // Skips to the pxml root so only elements inside it are named; attributes on pxml
                // itself, such as requestID, are never part of the signature.
                reader.ReadToFollowing("pxml");

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ("" == sig)
                            {
                                sig = reader.Name;
                            }
                            else
                            {
                                sig += "." + reader.Name;
                            }

                            if (reader.HasAttributes)
                            {
                                reader.MoveToAttribute(0);
                                // Stops at the first element that has attributes and appends only
                                // its first one: "<pxml><a><b id="3"/></a></pxml>" yields
                                // a.b@id="3". With no attributes anywhere, the result is every
                                // element name joined by dots.
                                sig += "@" + reader.Name + "=\"" + reader.Value + "\"";

                                return sig;
                            }
                            break;

                    }


                }
            }
            catch (Exception)
            {
                // invalid xml, etc...
                sig = "";
            }

            return sig;
        }

        public static bool IsSolicitedMsg(string xmlStr)
        {
            if (GetMsgId(xmlStr) >= 0)
            {
                return true;
            }

            return false;
        }

        public static bool IsResponseToMsg(int msgIdCmp, string xmlStr)
        {
            // Int32.Parse runs outside any catch, so a requestID that is not a whole number throws
            // to the caller rather than returning false.
            string strReqId = PxmlStringTokenizer.GetAttribute("pxml", "requestID", xmlStr);

            if (!String.IsNullOrEmpty(strReqId))
            {
                if (msgIdCmp == Int32.Parse(strReqId))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsAckSuccessMsg(string xmlAckFrame)
        {
            string resultValAck = PxmlStringTokenizer.GetAttribute("ack", "result", xmlAckFrame);

            // An ack without a result attribute gives null here, which compares unequal to
            // "success", so the method returns false.
            if (0 == String.Compare("success", resultValAck))
            {
                return true;
            }

            return false;
        }

        public static int GetMsgId(string xmlStr)
        {
            string strReqId = PxmlStringTokenizer.GetAttribute("pxml", "requestID", xmlStr);

            if (!String.IsNullOrEmpty(strReqId))
            {
                return Int32.Parse(strReqId);
            }

            // No requestID means -1, which PxmlComm treats as an unsolicited frame.
            return PxmlComm.DONT_CARE_ID;
        }

        public static int GetMsgIdExpectedOnResponse(string xmlStr)
        {
            int id = PxmlStringTokenizer.GetMsgId(xmlStr);

            // For example, a request with no requestID gives -1 from GetMsgId and is mapped to 0
            // here.
            if (id < 0)
            {
                // default for list put requests, and all other pxml msgs with no id present.
                id = 0;
            }

            return id;
        }

    }

}
