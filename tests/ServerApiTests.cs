/*
 * Calls the server API class against a local TestServer, and once with no server at all. Each test
 * checks how a reply becomes model data: a paid code yields its products, an unknown code yields a
 * message, a failed request yields a wrapped error, and the messages and help text come from
 * server files.
 */
using System;
using System.Net;
using System.Text;
using ElneRel.Models;
using Newtonsoft.Json;
using Xunit;

namespace ElneRel.Tests
{
    public class ServerApiTests
    {
        [Fact]
        public void PaidCodeComesBackWithItsProducts()
        {
            using (var server = new TestServer())
            {
                server.Folder.File("strings.zip.001", new byte[10]);
                server.Folder.File("strings.zip.002", new byte[20]);
                server.Folder.File("strings_12345.zip", new byte[30]);
                // The code contains a space and an ampersand, to check that it reaches the server
                // intact.
                const string code = "Strings-Pro X&Y-(Win)";
                server.Server.AddPaidCode(code, "String Ensemble", "strings_12345.zip", "strings.zip.001", "strings.zip.002");

                var data = new _dordaVoServerAPI().GetProductData(code, "Windows 10", "1.0.0.0");

                Assert.Null(data.Message);
                var product = Assert.Single(data.Products);
                Assert.Equal("String Ensemble", product.Name);
                Assert.Equal(new[] { new Uri(TestServer.Address, "strings.zip.001").ToString(), new Uri(TestServer.Address, "strings.zip.002").ToString() }, product.MainParts);
                Assert.Equal(new Uri(TestServer.Address, "strings_12345.zip").ToString(), product.WatermarkedPart);
                // TotalSize counts all three files, watermarked part included: 10 + 20 + 30 = 60.
                Assert.Equal(60, product.TotalSize);
            }
        }

        [Fact]
        public void UnknownCodeIsRefusedWithAMessage()
        {
            using (new TestServer())
            {
                var data = new _dordaVoServerAPI().GetProductData("NOT-BOUGHT", "Windows 10", "1.0.0.0");

                // An unknown code returns no products and a message whose body names the code.
                Assert.Empty(data.Products);
                Assert.False(string.IsNullOrEmpty(data.Message.Subject));
                Assert.Contains("NOT-BOUGHT", data.Message.Body);
            }
        }

        [Fact]
        public void ProductDataWithoutAServerThrowsWithTheCause()
        {
            // With nothing listening, the call throws a plain Exception with a fixed message that
            // wraps the WebException.
            var error = Assert.Throws<Exception>(() => new _dordaVoServerAPI().GetProductData("ANY", "Windows 10", "1.0.0.0"));

            Assert.Equal("Unable to get Product data.", error.Message);
            Assert.IsType<WebException>(error.InnerException);
        }

        [Fact]
        public void MessagesAndHelpTextComeFromTheServersFiles()
        {
            using (var server = new TestServer())
            {
                server.Folder.File("messages.json", Encoding.UTF8.GetBytes(
                    "{\"WelcomeMessage\":\"Welcome\",\"RotatingMessages\":[\"First\",\"Second\"],\"Delay\":2,\"ShowTime\":5}"));
                const string help = "Type your code.\r\nPress \"Download\".";
                server.Folder.File("instructions.txt", Encoding.UTF8.GetBytes(help));
                var api = new _dordaVoServerAPI();

                var messages = api.GetMessages("ANY");

                Assert.Equal("Welcome", messages.WelcomeMessage);
                Assert.Equal(new[] { "First", "Second" }, messages.RotatingMessages);
                Assert.Equal(2, messages.Delay);
                Assert.Equal(5, messages.ShowTime);
                // The help text is expected back as a JSON string literal, with its quotes and
                // line breaks escaped.
                Assert.Equal(JsonConvert.SerializeObject(help), api.GetHelpInstructions());
            }
        }
    }
}
