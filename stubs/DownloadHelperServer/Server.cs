/*
 * Stand-in for the download server (BrasaliaServerUrl), written from the program's calls. It serves
 * the files of one folder by name (with Range requests and a Content-MD5 header of the whole file),
 * the folder's help text as a JSON string, its messages file, and product data for a serial code.
 * The serial code is a purchase check: the server knows no code by itself and answers every code
 * with a message and no products. Only code among the tests gives it paid codes (AddPaidCode).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace DownloadHelperServer
{
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// The port that ElneRel/App.config names.
        /// </summary>
        public const int DefaultPort = 8181;

        public const string InstructionsFileName = "instructions.txt";
        public const string MessagesFileName = "messages.json";

        private const int BufferSize = 81920;

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string address;
        private readonly Dictionary<string, List<PaidProduct>> paidCodes = new Dictionary<string, List<PaidProduct>>();

        private class PaidProduct
        {
            public string Name;
            public string[] MainParts;
            public string WatermarkedPart;
        }

        public Server(string folder, int port)
        {
            this.folder = folder;
            address = $"http://localhost:{port}/";
            listener.Prefixes.Add(address);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Makes the code buy one more product, whose parts are file names in the folder.
        /// </summary>
        public void AddPaidCode(string serialCode, string productName, string watermarkedPart, params string[] mainParts)
        {
            lock (paidCodes)
            {
                if (!paidCodes.ContainsKey(serialCode))
                {
                    paidCodes[serialCode] = new List<PaidProduct>();
                }
                paidCodes[serialCode].Add(new PaidProduct { Name = productName, MainParts = mainParts, WatermarkedPart = watermarkedPart });
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Answer(context)) { IsBackground = true }.Start();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/DownloadHelper/GetJsonObject":
                        WriteText(response, GetProductData(context.Request.QueryString["serialCode"] ?? string.Empty));
                        break;
                    case "/DownloadHelper/GetMessages":
                        WriteFileText(response, MessagesFileName, text => text);
                        break;
                    case "/DownloadHelper/Instructions":
                        WriteFileText(response, InstructionsFileName, text => JsonConvert.SerializeObject(text));
                        break;
                    default:
                        WriteFile(context.Request, response, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                        break;
                }
                response.Close();
            }
            catch (Exception)
            {
                // The client went away, for instance a paused download.
                response.Abort();
            }
        }

        private string GetProductData(string serialCode)
        {
            List<PaidProduct> products;
            lock (paidCodes)
            {
                paidCodes.TryGetValue(serialCode, out products);
            }

            if (products == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    Products = new object[0],
                    Message = new { Subject = "Unknown purchase code", Body = $"The purchase code \"{serialCode}\" is not known." }
                });
            }

            return JsonConvert.SerializeObject(new
            {
                Products = products.Select(product => new
                {
                    product.Name,
                    MainParts = product.MainParts.Select(part => address + Uri.EscapeDataString(part)),
                    WatermarkedPart = product.WatermarkedPart == null ? null : address + Uri.EscapeDataString(product.WatermarkedPart),
                    TotalSize = product.MainParts.Concat(new[] { product.WatermarkedPart }).Where(part => part != null)
                        .Sum(part => new FileInfo(Path.Combine(folder, part)).Length)
                })
            });
        }

        private void WriteFileText(HttpListenerResponse response, string fileName, Func<string, string> encode)
        {
            var path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            WriteText(response, encode(File.ReadAllText(path)));
        }

        private static void WriteText(HttpListenerResponse response, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Answers a file of the folder, or the part a "bytes=from-" or "bytes=from-to" range asks.
        /// </summary>
        private void WriteFile(HttpListenerRequest request, HttpListenerResponse response, string name)
        {
            var path = Path.Combine(folder, Path.GetFileName(name));
            if (!File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            var length = new FileInfo(path).Length;
            long from = 0, to = length - 1;
            response.AddHeader("Accept-Ranges", "bytes");
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(path))
            {
                response.AddHeader("Content-MD5", Convert.ToBase64String(md5.ComputeHash(file)));
            }

            var range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var bounds = range.Substring("bytes=".Length).Split('-');
                from = long.Parse(bounds[0]);
                to = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), to) : to;
                if (from > to)
                {
                    response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.AddHeader("Content-Range", $"bytes */{length}");
                    return;
                }
                response.StatusCode = (int)HttpStatusCode.PartialContent;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
            }

            response.ContentLength64 = to - from + 1;
            using (var file = File.OpenRead(path))
            {
                file.Position = from;
                var buffer = new byte[BufferSize];
                for (var left = to - from + 1; left > 0;)
                {
                    var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }
    }
}
