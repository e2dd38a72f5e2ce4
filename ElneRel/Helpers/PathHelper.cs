/*
 * Turns HTTP response streams into text, URL lists and typed objects. GetStringFromStream reads
 * and closes the stream, and returns an empty string if reading fails. The JSON helpers pass that
 * text to DataContractJsonSerializer, so the target types must have a shape that serializer can
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using ElneRel.Models;
using MultiSegmentDownloader.Downloader;

namespace ElneRel.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// Reads line by line and keeps, in their original order, only the lines that
        /// ResourceLocation.IsURL accepts; all other lines are dropped.
        /// </summary>
        public static List<string> GetUrlsListFromStream(Stream stream)
        {
            var resourceLocationList = new List<string>();
            var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Location was a url
                if (ResourceLocation.IsURL(line))
                {
                    resourceLocationList.Add(line);
                }
            }

            return resourceLocationList;
        }

        public static ProductsData GetProductsDataFromStream(Stream stream)
        {
            return JsonToObject<ProductsData>(GetStringFromStream(stream));
        }

        public static string GetStringFromStream(Stream stream)
        {
            string json = string.Empty;
            try
            {
                using (var reader = new StreamReader(stream))
                {
                    json = reader.ReadToEnd();
                }
            }
            catch (Exception) { }
            return json;
        }

        public static Messages JsonToMessages(string json)
        {
            return JsonToObject<Messages>(json);
        }

        /// <summary>
        /// The Activator call requires T to have a public parameterless constructor. Its instance
        /// only supplies the type, and the result is replaced by the deserialized object. The text
        /// is encoded as UTF-16 bytes, which the serializer detects by itself.
        /// </summary>
        private static T JsonToObject<T>(string json)
        {
            T data = Activator.CreateInstance<T>();
            using (var mStream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(data.GetType());
                data = (T)serializer.ReadObject(mStream);
                return data;
            }
        }
    }
}
