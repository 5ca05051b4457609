/*
 * Lets the non-generic XmlNodeList use LINQ filtering by first casting its entries to XmlNode.
 * Single throws unless exactly one node matches. SingleOrDefault returns null when no node matches
 * and throws when several do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Obnovel.Libraries.Utility.LinqExtensions {
    public static class LinqExtensionsForXmlNodeLists {
        public static IEnumerable<XmlNode> Where(this XmlNodeList thisList, Func<XmlNode, bool> i_condition) {
            return thisList.Cast<XmlNode>().Where(n => i_condition(n));
        }

        public static XmlNode Single(this XmlNodeList thisList, Func<XmlNode, bool> i_condition) {
            return thisList.Cast<XmlNode>().Single(n => i_condition(n));
        }

        public static XmlNode SingleOrDefault(this XmlNodeList thisList, Func<XmlNode, bool> i_condition) {
            return thisList.Cast<XmlNode>().SingleOrDefault(n => i_condition(n));
        }
    }
}
