/*
 * Builds a lookup from integer index to path string out of XML elements, each of which carries
 * "index" and "path" attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace MideRo.Others
{
    public class FbxTextureHelper
    {
        public Dictionary<int, string> IndexPathDictionary { get; private set; }

        public FbxTextureHelper(IEnumerable<XElement> xElements)
        {
            IndexPathDictionary = new Dictionary<int, string>();
            foreach (XElement xElem in xElements)
            {
                string stringOfIndex = xElem.Attribute("index").Value;
                string stringOfPath = xElem.Attribute("path").Value;
                // If an element lacks either attribute, reading Value fails on null. A non-numeric
                // index makes int.Parse throw, and a repeated index makes Add throw, so each
                // element needs a unique integer index.
                IndexPathDictionary.Add(int.Parse(stringOfIndex), stringOfPath);
            }
        }
    }
}
