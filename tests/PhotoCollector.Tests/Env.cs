using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PhotoCollector.Plugins;
using Xunit;

// The tests change the process-wide working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoCollector.Tests
{
    /// <summary>
    /// The test gallery on 127.0.0.1: Pages maps a raw URL to its HTML or picture text, or to
    /// "->address" for a redirect; anything else is a 404. Every request is recorded.
    /// </summary>
    public sealed class Gallery : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Root;
        public readonly ConcurrentDictionary<string, string> Pages = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<KeyValuePair<string, NameValueCollection>> Hits =
            new ConcurrentQueue<KeyValuePair<string, NameValueCollection>>();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public Gallery(int port = 0)
        {
            Root = "http://127.0.0.1:" + (port == 0 ? FreePort() : port);
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            Hits.Enqueue(new KeyValuePair<string, NameValueCollection>(request.RawUrl, new NameValueCollection(request.Headers)));
            if (!Pages.TryGetValue(request.RawUrl, out var body))
                response.StatusCode = 404;
            else if (body.StartsWith("->"))
                response.Redirect(body.Substring(2));
            else
                response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            response.Close();
        }

        /// <summary>Serves a page; "{root}" in it becomes the gallery's address.</summary>
        public void Serve(string url, string body)
        {
            Pages[url] = body.Replace("{root}", Root);
        }

        /// <summary>Serves a picture at /i/segment whose bytes are the segment's own text.</summary>
        public void Picture(string segment)
        {
            Pages["/i/" + segment] = segment;
        }

        public NameValueCollection Hit(string url)
        {
            return Hits.Single(h => h.Key == url).Value;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// A temporary working directory holding .\plugins, the gallery, and a run driven through
    /// Collector the way MainWindow drives it.
    /// </summary>
    public abstract class Env : IDisposable
    {
        readonly string oldDirectory = Environment.CurrentDirectory;
        protected readonly Gallery Site = new Gallery();
        protected readonly string Dir = Directory.CreateTempSubdirectory("pc").FullName;
        protected readonly string Out;
        protected readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        protected int Progress;

        /// <summary>The plugin's end: one image macro taking the href of every link.</summary>
        protected const string Links = "#IMG_MACROS_1\n+//a\n$Attribute('href')\n#IMG_MACROS_END\n#PCP_END\n";

        protected Env()
        {
            Out = Path.Combine(Dir, "out");
            Directory.CreateDirectory(PluginsDir);
            Environment.CurrentDirectory = Dir;
        }

        protected string PluginsDir
        {
            get { return Path.Combine(Dir, ".\\plugins"); }
        }

        protected void Write(string file, string text)
        {
            File.WriteAllText(Path.Combine(PluginsDir, file), text.Replace("{root}", Site.Root));
        }

        /// <summary>Picks a plugin by its file name, as the window's combo box does.</summary>
        protected static Plugin Pick(Collector collector, string file)
        {
            return collector[collector.PluginsList.ToList().IndexOf(file)];
        }

        /// <summary>
        /// Writes site.pcp, starts a run and returns "finished", "cancelled" or the error, read as
        /// MainWindow reads it; the collector is disposed at the end, as on closing the window.
        /// </summary>
        protected async Task<object> Run(string text, string[] parameters = null, Func<Collector, Task> during = null)
        {
            Write("site.pcp", text);
            var collector = new Collector();
            var end = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            collector.CollectingProgress += (i, s) => Progress = Math.Max(Progress, i);
            collector.CollectingFinished += () => { Events.Enqueue("finished"); end.TrySetResult("finished"); };
            collector.CollectingCancelled += () => { Events.Enqueue("cancelled"); end.TrySetResult("cancelled"); };
            collector.CollectingError += ex =>
            {
                Events.Enqueue("error");
                collector.CancelCollecting();
                end.TrySetResult(ex is AggregateException ? ex.InnerException : ex);
            };

            collector.CollectImagesAsync(Pick(collector, "site").Name, Out, parameters ?? new string[0]);
            if (during != null)
                await during(collector);

            Assert.Same(end.Task, await Task.WhenAny(end.Task, Task.Delay(30000)));
            collector.Dispose();
            return end.Task.Result;
        }

        /// <summary>The files saved in a plugin's folder, with their text.</summary>
        protected SortedDictionary<string, string> Saved(string name)
        {
            var folder = Path.Combine(Out, name);
            return new SortedDictionary<string, string>(!Directory.Exists(folder) ? new Dictionary<string, string>()
                : Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText));
        }

        /// <summary>What Saved gives for these pictures of Gallery.Picture: "[hash] segment".</summary>
        protected static SortedDictionary<string, string> Pictures(params string[] segments)
        {
            return new SortedDictionary<string, string>(segments.ToDictionary(
                s => string.Format("[{0}] {1}", Murmur2Hash.Hash(Encoding.UTF8.GetBytes(s)), s)));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Site.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
