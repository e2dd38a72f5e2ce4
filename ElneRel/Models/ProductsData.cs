using System.Collections.Generic;

namespace ElneRel.Models
{
    public class Client
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class Product
    {
        /// <summary>
        /// Product name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// URL of the file which contains instrument
        /// </summary>
        public IList<string> MainParts { get; set; }

        /// <summary>
        /// URL of the file which contains watermarked instrument
        /// </summary>
        public string WatermarkedPart { get; set; }

        public long TotalSize { get; set; }
    }

    public class Message
    {
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public  class ProductsData
    {
        public Client Client { get; set; }
        public IList<Product> Products { get; set; }
        public Message Message { get; set; }
    }
}
