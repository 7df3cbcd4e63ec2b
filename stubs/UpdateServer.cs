// A stand-in for the update server, written from the calls in src/AutoUpdater.cs: it answers the
// version queries and serves the newest builds from one folder. Usage: UpdateServer <folder> <major.minor.patch> <prefix>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class UpdateServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly int[] bootstrapperVersion;

        public UpdateServer(string folder, string bootstrapperVersion, string prefix)
        {
            this.folder = folder;
            this.bootstrapperVersion = Array.ConvertAll(bootstrapperVersion.Split('.'), int.Parse);
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            new UpdateServer(args[0], args[1], args[2]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            byte[] body = null;
            try
            {
                body = Body(context.Request.Url.AbsolutePath);
            }
            catch (IOException)
            {
            }

            context.Response.StatusCode = body == null ? 404 : 200;
            context.Response.Close(body ?? new byte[0], true);
        }

        private byte[] Body(string path)
        {
            switch (path)
            {
                case "/version/dll":
                    return Encoding.UTF8.GetBytes("{\"info\":{\"hash\":\"" + Hash("sentinel.dll") + "\"}}");
                case "/version/bootstrapper":
                    return Encoding.UTF8.GetBytes("{\"info\":{\"bootstrapperVersion\":{\"major\":" + bootstrapperVersion[0]
                        + ",\"minor\":" + bootstrapperVersion[1] + ",\"patch\":" + bootstrapperVersion[2]
                        + "},\"injectorVersion\":\"" + Hash("injector.dll") + "\"}}");
                case "/version/dll/download":
                    return Read("sentinel.dll");
                case "/version/bootstrapper/download":
                    return Read("Sentinel.exe");
                case "/version/bootstrapper/downloadInjector":
                    return Read("injector.dll");
            }
            return null;
        }

        private byte[] Read(string file)
        {
            return File.ReadAllBytes(Path.Combine(folder, file));
        }

        private string Hash(string file)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Read(file))).Replace("-", "");
            }
        }
    }
}
