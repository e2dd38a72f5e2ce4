/*
 * Saves and loads one object of type T as DataContractSerializer XML in a file. Saving creates the
 * file or truncates an existing one. Loading requires the file to exist and gives default(T) for
 * an empty file. Exceptions propagate to the caller.
 */
using System.IO;
using System.Runtime.Serialization;

namespace ElneRel.Helpers
{
    public class Serializer<T>
    {
        public void SerializeObject(string filename, T objectToSerialize)
        {
            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                var serializer = new DataContractSerializer(typeof(T), null, int.MaxValue, false, true, null);
                serializer.WriteObject(stream, objectToSerialize);
                stream.Close();
            }
        }

        public T DeSerializeObject(string filename)
        {
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                var serializer = new DataContractSerializer(typeof(T), null, int.MaxValue, false, true, null);
                T obj = default(T);
                // A zero-length file yields default(T) rather than a parse error.
                if (stream.Length > 0)
                {
                    obj = (T)serializer.ReadObject(stream);
                }
                stream.Close();
                return obj;
            }
        }
    }
}
