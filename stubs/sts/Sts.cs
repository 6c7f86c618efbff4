// Stand-in for a WS-Trust security token service (STS), which this project can't have; not part of MinoTia.
// Answers each Issue request with a new security context token: a fresh context id and random key, valid from
// now for the lifetime given. Usage: mono Sts.exe <listening prefix, e.g. http://127.0.0.1:8700/sts/> <lifetime in seconds>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace MinoTia.Stubs
{
    public static class Sts
    {
        static void Main(string[] args)
        {
            Start(args[0], TimeSpan.FromSeconds(double.Parse(args[1])));
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string prefix, TimeSpan lifetime)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => { while (true) Issue(listener.GetContext(), lifetime); }) { IsBackground = true }.Start();
        }

        static void Issue(HttpListenerContext context, TimeSpan lifetime)
        {
            if (!new StreamReader(context.Request.InputStream).ReadToEnd().Contains("RequestSecurityToken"))
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            var contextId = new UniqueId();
            var key = new byte[32];
            RandomNumberGenerator.Create().GetBytes(key);
            // The client reads the ticks back as local time.
            DateTime validFrom = DateTime.Now, validTo = validFrom + lifetime;

            // The cookie: binary XML over the dictionary n0..n11, as the client's cookie reader takes it.
            var dictionary = new XmlDictionary();
            var n = new XmlDictionaryString[12];
            for (int i = 0; i < n.Length; i++)
                n[i] = dictionary.Add("n" + i);
            var cookie = new MemoryStream();
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(cookie, dictionary))
            {
                writer.WriteStartElement(n[0], XmlDictionaryString.Empty);
                writer.WriteStartElement(n[1], XmlDictionaryString.Empty);
                writer.WriteValue(1);
                writer.WriteEndElement();
                writer.WriteStartElement(n[2], XmlDictionaryString.Empty);
                writer.WriteValue(contextId);
                writer.WriteEndElement();
                writer.WriteStartElement(n[4], XmlDictionaryString.Empty);
                writer.WriteBase64(key, 0, key.Length);
                writer.WriteEndElement();
                writer.WriteStartElement(n[7], XmlDictionaryString.Empty);
                writer.WriteValue(validFrom.Ticks);
                writer.WriteEndElement();
                writer.WriteStartElement(n[8], XmlDictionaryString.Empty);
                writer.WriteValue(validTo.Ticks);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            byte[] response = Encoding.UTF8.GetBytes(
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                "<RequestSecurityTokenResponse xmlns=\"http://schemas.xmlsoap.org/ws/2005/02/trust\"><RequestedSecurityToken>" +
                "<SecurityContextToken xmlns=\"http://schemas.xmlsoap.org/ws/2005/02/sc\"><Identifier>" + contextId + "</Identifier>" +
                "<Cookie xmlns=\"http://schemas.microsoft.com/ws/2006/05/security\">" + Convert.ToBase64String(cookie.ToArray()) + "</Cookie>" +
                "</SecurityContextToken></RequestedSecurityToken></RequestSecurityTokenResponse></s:Body></s:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(response, 0, response.Length);
            context.Response.Close();
            Console.WriteLine("STS issued {0}, valid to {1:o}", contextId, validTo);
        }
    }
}
