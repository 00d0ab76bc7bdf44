// Stand-in for the APE server: answers the field list and renders a one-page PDF preview.
// Usage: ApeServer <prefix, e.g. http://127.0.0.1:8765/> <email> <password> <fields.json>
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ApeServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var body = new byte[0];
                if (request.Headers["Authorization"] != authorization)
                {
                    context.Response.StatusCode = 401;
                }
                else if (request.Url.AbsolutePath == "/fields")
                {
                    body = File.ReadAllBytes(args[3]);
                }
                else if (request.Url.AbsolutePath == "/preview")
                {
                    var document = new MemoryStream();
                    request.InputStream.CopyTo(document);
                    body = Pdf($"Preview of {document.Length} bytes, signature {request.QueryString["signature"]}, photo {request.QueryString["photo"]}");
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static byte[] Pdf(string text)
        {
            var content = $"BT /F1 14 Tf 72 770 Td ({text}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            for (var i = 0; i < objects.Length; i++)
            {
                xref.Append($"{pdf.Length:D10} 00000 n \n");
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            pdf.Append($"{xref}trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{pdf.Length}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
