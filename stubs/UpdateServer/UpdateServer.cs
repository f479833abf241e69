// Stand-in for the update server: answers api/Client/DownloadUpdate/ with the client package,
// zipped on each request from a release folder, or a package file served as it is.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace JaldeLio.RDP.Client.Updater.Stubs
{
    public static class UpdateServer
    {
        /// <summary>
        /// Arguments: release folder (or package file), port on 127.0.0.1.
        /// </summary>
        public static void Main(string[] args)
        {
            Serve(Start(args[1]), args[0]);
        }

        public static HttpListener Start(string port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            return listener;
        }

        public static void Serve(HttpListener listener, string release)
        {
            while (true)
            {
                var context = listener.GetContext();
                Console.WriteLine(context.Request.Url.Query);
                if (context.Request.Url.AbsolutePath == "/api/Client/DownloadUpdate/")
                {
                    context.Response.OutputStream.Write(GetPackage(release));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private static byte[] GetPackage(string release)
        {
            if (!Directory.Exists(release))
            {
                return File.ReadAllBytes(release);
            }

            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                foreach (var file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, Path.GetRelativePath(release, file));
                }
            }
            return package.ToArray();
        }
    }
}
