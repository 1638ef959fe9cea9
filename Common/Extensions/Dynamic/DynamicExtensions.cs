/*
 * Turns objects and XML text into dynamic ExpandoObject trees. ReadDocument hands the XML root to
 * the recursive Parse, which builds each element as an expando of string attributes and
 * list-valued child elements. AddProperty attaches each result by appending when the container is
 * a list, and otherwise by setting a named key.
 */
using Common.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Common.Extensions.Dynamic
{
    public static class DynamicExtensions
    {
        public static dynamic ToDynamic(this object value)
        {
            IDictionary<string, object> expando = new ExpandoObject();

            // value must not be null; each property from TypeDescriptor becomes one expando key
            // holding that property's current value.
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value.GetType()))
            {
                expando.Add(property.Name, property.GetValue(value));
            }

            return expando as ExpandoObject;
        }

        public static dynamic ReadDocument(string xml)
        {
            XDocument document = XDocument.Parse(xml);
            dynamic root = new ExpandoObject();
            // root ends up with a single key named after the document element.
            Parse(root, document.Elements().First());
            return root;
        }

        public static void Parse(object parent, XElement node)
        {
            dynamic me = new ExpandoObject();
            String name = node.Name.LocalName;
            // A trailing s marks a collection: for <Items> the name becomes Item, so the Item
            // children are gathered into one list stored under Items.
            name = name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;
            if (node.Elements(name).Count() > 0)
            {
                List<Object> list = new List<Object>();
                foreach (var element in node.Elements(name))
                {
                    // Passing the list as parent makes AddProperty append each parsed item and
                    // ignore its name.
                    Parse(list, element);
                }
                AddProperty(parent, node.Name.ToString(), list);
            }
            else
            {
                //if it has attributes, add them to parsing node
                foreach (var attr in node.Attributes())
                {
                    AddProperty(me, attr.Name.ToString(), attr.Value);
                }
                //for each child element, parse it
                if (node.HasElements)
                {
                    foreach (var element in node.Elements())
                    {
                        List<Object> list = new List<Object>();
                        string elementName = element.Name.ToString();
                        if (element.Elements(elementName).Count() > 0)
                        {
                            foreach (var subelement in element.Elements(elementName))
                            {
                                Parse(list, subelement);
                            }
                        }
                        else
                        {
                            // A child without same-named children is still wrapped in a one-item
                            // list, so every child property is a list.
                            Parse(list, element);
                        }
                        // A repeated child name replaces the earlier key.
                        AddProperty(me, element.Name.ToString(), list);
                    }
                }

                AddProperty(parent, node.Name.ToString(), me);
            }
        }

        static void AddProperty(object parent, string name, object value)
        {
            if (parent is List<object>)
            {
                (parent as List<object>).Add(value);
            }
            else
            {
                (parent as IDictionary<string, object>)[name] = value;
            }
        }
    }
}
