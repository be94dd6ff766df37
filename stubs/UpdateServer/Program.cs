// STAND-IN for the vendor's update server, which can't be had here.
// Usage: mono UpdateServer.exe <port> <folder>
// Listens on 127.0.0.1:<port> and answers, to plain request lines and to a proxy's absolute ones alike:
//   /automatic_update/db_version.txt and /automatic_update/renvitec.mde: that file from <folder>, else 404
//   /administration/DataUpdateHandler.ashx?licenseKey=...&wasSuccessful=...: appends the attempt
//       as a line "<licenseKey><TAB><wasSuccessful>" to <folder>/DataUpdateAttempts.txt and answers "OK"
//   anything else: 404
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace UpdateServer
{
    public class Program
    {
        private static void Main(string[] arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(arguments[0]));
            listener.Start();
            Console.WriteLine("Update server stand-in listening on port " + arguments[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream(), arguments[1]);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Request failed: " + exception.Message);
                    }
                }
            }
        }

        private static void Answer(Stream stream, string folder)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = reader.ReadLine();
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            Console.WriteLine(requestLine);
            Uri url = new Uri(new Uri("http://localhost/"), requestLine.Split(' ')[1]);
            byte[] body = null;
            if (url.AbsolutePath == "/automatic_update/db_version.txt" || url.AbsolutePath == "/automatic_update/renvitec.mde")
            {
                string file = Path.Combine(folder, Path.GetFileName(url.AbsolutePath));
                if (File.Exists(file))
                    body = File.ReadAllBytes(file);
            }
            else if (url.AbsolutePath == "/administration/DataUpdateHandler.ashx")
            {
                string licenseKey = "", wasSuccessful = "";
                foreach (string parameter in url.Query.TrimStart('?').Split('&'))
                {
                    string[] nameValue = parameter.Split(new[] { '=' }, 2);
                    string value = nameValue.Length == 2 ? Uri.UnescapeDataString(nameValue[1]) : "";
                    if (nameValue[0] == "licenseKey")
                        licenseKey = value;
                    else if (nameValue[0] == "wasSuccessful")
                        wasSuccessful = value;
                }
                File.AppendAllText(Path.Combine(folder, "DataUpdateAttempts.txt"), licenseKey + "\t" + wasSuccessful + "\n");
                body = Encoding.ASCII.GetBytes("OK");
            }
            byte[] head = Encoding.ASCII.GetBytes((body != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                "\r\nContent-Length: " + (body != null ? body.Length : 0) + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            if (body != null)
                stream.Write(body, 0, body.Length);
        }
    }
}
