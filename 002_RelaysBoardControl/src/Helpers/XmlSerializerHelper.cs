/*
 * Writes an object to an XML file and reads one back as T, using an XmlSerializer built from T's
 * type. Each call opens and closes its own file stream.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Helpers
{
    public class XmlSerializerHelper<T>
    {
        public Type _type;

        public XmlSerializerHelper()
        {
            _type = typeof(T);
        }

        /// <summary>
        /// XmlSerializer throws if obj's runtime type is neither T nor a type it knows about.
        /// </summary>
        public void Save(string path, object obj)
        {
            // StreamWriter overwrites any existing file at path.
            using (TextWriter writer = new StreamWriter(path))
            {
                XmlSerializer serializer = new XmlSerializer(_type);
                serializer.Serialize(writer, obj);
            }
        }

        public T Read(string path)
        {
            T objectOut;

            using (TextReader reader = new StreamReader(path))
            {
                XmlSerializer serializer = new XmlSerializer(_type);
                objectOut = (T)serializer.Deserialize(reader);
            }

            return objectOut;
        }
    }
}
