using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace KeyValueFormatterExample
{
    /// <summary>
    /// Reads and writes the blocks of a map file through the public fields of its subclasses; a
    /// key or block name matches the field of the same name, ignoring case.
    /// </summary>
    public class ValveMapNode
    {
        /// <summary>
        /// Creates the class of that name in this namespace and fills it from the tokens up to the
        /// end of the input.
        /// </summary>
        public static object FromTokenreader(CTokenReader reader, string typeName)
        {
            var node = (ValveMapNode)Activator.CreateInstance(Type.GetType(typeof(ValveMapNode).Namespace + "." + typeName));
            node.ReadBlock(reader);
            return node;
        }

        /// <summary>
        /// Reads pairs and blocks up to the closing brace of this block, or the end of the input.
        /// </summary>
        private void ReadBlock(CTokenReader reader)
        {
            string name;
            while ((name = reader.ReadToken()) != null && name != "}")
            {
                var field = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (reader.PeekToken() == "{")
                {
                    reader.ReadToken();
                    ReadChild(reader, field);
                }
                else
                {
                    ReadKeyValue(field, name, reader.ReadToken());
                }
            }
        }

        private void ReadKeyValue(FieldInfo field, string key, string value)
        {
            if (field != null)
            {
                // StringConversion does not take Nullable types, so int? and bool? are read as
                // their underlying type.
                var valueType = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                if (StringConversion.IsStringFormattable(valueType))
                {
                    field.SetValue(this, StringConversion.GetObjectFromString(valueType, value));
                    return;
                }
            }

            // A key that no field takes is kept in file order where the node has a key value list.
            var keyValuesField = GetType().GetField("KeyValues");
            if (keyValuesField != null)
            {
                if (keyValuesField.GetValue(this) == null)
                {
                    keyValuesField.SetValue(this, new List<KeyValuePair<string, string>>());
                }
                ((List<KeyValuePair<string, string>>)keyValuesField.GetValue(this)).Add(new KeyValuePair<string, string>(key, value));
            }
        }

        private void ReadChild(CTokenReader reader, FieldInfo field)
        {
            var fieldType = field == null ? null : field.FieldType;
            if (fieldType != null && typeof(ValveMapNode).IsAssignableFrom(fieldType))
            {
                var node = (ValveMapNode)Activator.CreateInstance(fieldType);
                node.ReadBlock(reader);
                field.SetValue(this, node);
                return;
            }
            if (fieldType == null || !fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(List<>))
            {
                // A block that no field takes is read past and dropped: a plain node has no fields.
                new ValveMapNode().ReadBlock(reader);
                return;
            }

            if (field.GetValue(this) == null)
            {
                field.SetValue(this, Activator.CreateInstance(fieldType));
            }
            var list = (IList)field.GetValue(this);
            var elementType = fieldType.GetGenericArguments()[0];
            if (typeof(ValveMapNode).IsAssignableFrom(elementType))
            {
                var node = (ValveMapNode)Activator.CreateInstance(elementType);
                node.ReadBlock(reader);
                list.Add(node);
                return;
            }

            // A list of pairs takes the block's pairs in order, each value made the pair's value type.
            var valueType = elementType.GetGenericArguments()[1];
            string key;
            while ((key = reader.ReadToken()) != null && key != "}")
            {
                var value = StringConversion.GetObjectFromString(valueType, reader.ReadToken());
                list.Add(Activator.CreateInstance(elementType, key, value));
            }
        }

        /// <summary>
        /// Writes the fields in the order they are declared, each line indented with that many
        /// tabs; null fields are left out and nodes are written as blocks.
        /// </summary>
        public void ToStream(StreamWriter writer, int indentation)
        {
            var indent = new string('\t', indentation);
            foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = field.GetValue(this);
                var name = field.Name.ToLower();
                if (value == null)
                {
                    continue;
                }
                if (value is ValveMapNode)
                {
                    WriteBlock(writer, indentation, name, (ValveMapNode)value);
                }
                else if (field.Name == "KeyValues")
                {
                    WritePairs(writer, indentation, (IList)value);
                }
                else if (value is IList && typeof(ValveMapNode).IsAssignableFrom(field.FieldType.GetGenericArguments()[0]))
                {
                    foreach (ValveMapNode node in (IList)value)
                    {
                        WriteBlock(writer, indentation, name, node);
                    }
                }
                else if (value is IList)
                {
                    writer.WriteLine(indent + name);
                    writer.WriteLine(indent + "{");
                    WritePairs(writer, indentation + 1, (IList)value);
                    writer.WriteLine(indent + "}");
                }
                else
                {
                    writer.WriteLine(indent + "\"" + name + "\" \"" + StringConversion.GetStringFromObject(value, indentation) + "\"");
                }
            }
        }

        private static void WriteBlock(StreamWriter writer, int indentation, string name, ValveMapNode node)
        {
            var indent = new string('\t', indentation);
            writer.WriteLine(indent + name);
            writer.WriteLine(indent + "{");
            node.ToStream(writer, indentation + 1);
            writer.WriteLine(indent + "}");
        }

        private static void WritePairs(StreamWriter writer, int indentation, IList pairs)
        {
            var indent = new string('\t', indentation);
            foreach (var pair in pairs)
            {
                var key = pair.GetType().GetProperty("Key").GetValue(pair);
                var value = pair.GetType().GetProperty("Value").GetValue(pair);
                writer.WriteLine(indent + "\"" + key + "\" \"" + StringConversion.GetStringFromObject(value, indentation) + "\"");
            }
        }
    }
}
