/*
 * Collects image links from a website described by a plugin and downloads the images in three
 * chained BackgroundWorker stages. CollectImagesAsync fills the plugin's URL template with escaped
 * parameters. It then starts either PageWorker, which reads the page count, or, for unpaged
 * plugins, CollectWorker directly. Each stage's completion handler starts the next: page count,
 * then parallel link collection, then parallel download into a folder named after the site.
 * Progress from the stages is scaled into the bands 0–20, 20–60 and 60–100 of one overall figure.
 * One cancellation token per run, plus each worker's CancelAsync, stops the run, and ImagesCount
 * carries the number of link groups from the collect stage to the download progress text.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

using HtmlAgilityPack;

using PhotoCollector.Plugins;

namespace PhotoCollector
{
    public class Collector: IDisposable
    {
        #region Public Collections
            /// <summary>
            /// Names of the plugins known to the registry; whatever the registry throws propagates
            /// unchanged.
            /// </summary>
            public IEnumerable<string> PluginsList
            {
            get
            {
                try
                {
                    return Plugins.PluginNames;
                }
                catch
                {
                    throw;
                }
            }
            }

            /// <summary>
            /// Plugin at the given position in the registry; an out-of-range index surfaces
            /// whatever the registry throws.
            /// </summary>
            public Plugin this[int index]
            {
                get
                {
                    try
                    {
                        return Plugins[index];
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        #endregion

        #region Private Variables
            /// <summary>
            /// Set by CollectWorkerDoWork to the number of link groups and read by
            /// DownloadWorkerProgressChanged to turn a percentage back into a count of pictures.
            /// </summary>
            private Int32 ImagesCount; //количество картинок, найденных на сайте

            /// <summary>
            /// One worker per stage; a worker runs one job at a time, so starting a stage while it
            /// is still busy makes RunWorkerAsync throw InvalidOperationException.
            /// </summary>
            private BackgroundWorker PageWorker;
            private BackgroundWorker CollectWorker;
            private BackgroundWorker DownloadWorker;

            /// <summary>
            /// Created in the constructor; plugins are looked up by name when a run starts and by
            /// position through the indexer.
            /// </summary>
            private PluginRegistry Plugins;
            
            /// <summary>
            /// Source of the token given to the current run; CancelCollecting cancels it, Dispose
            /// disposes it, and each successful start replaces it.
            /// </summary>
            private CancellationTokenSource CancelTokenSrc;
        #endregion

        #region Events

            #region CollectingProgress
            /// <summary>
            /// Свойство, отвечающее за отображение прогресса сбора ссылок на картинки
            /// (action.arg1 - процент выполнения, action.arg2 - сообщение)
            /// </summary>
            public event Action<Int32, String> CollectingProgress;

            #endregion

            #region DownloadingProgress

            /// <summary>
            /// Raised with the download percentage and a message of the form "n/total pictures
            /// downloaded."
            /// </summary>
            public event Action<Int32, String> DownloadingProgress;
            #endregion

            #region CollectingError

            /// <summary>
            /// Raised with the exception from whichever stage failed; no later stage is started
            /// after it.
            /// </summary>
            public event Action<Exception> CollectingError;
            #endregion

            #region CollectingCancelled

            /// <summary>
            /// Raised when a stage ends as cancelled; no later stage is started after it.
            /// </summary>
            public event Action CollectingCancelled;
            #endregion

            #region CollectingFinished

            /// <summary>
            /// Raised only when the download stage completes with neither cancellation nor error.
            /// </summary>
            public event Action CollectingFinished;
            #endregion

        #endregion

        /// <summary>
        /// Input to the page-count stage: plugin, filled start URL, output folder and the run's
        /// cancellation token.
        /// </summary>
        private struct PagerArgument
        {
            public readonly Plugin Plugin;
            public readonly String Url;
            public readonly String OutputPath;
            public readonly CancellationToken Cancel;

            public PagerArgument(Plugin p, String u, String o, CancellationToken t)
            {
                Plugin = p;
                Url    = u;
                OutputPath = o;
                Cancel = t;
            }
        }

        /// <summary>
        /// Input to the link-collection stage; Url is the string that CollectAllLinks formats with
        /// each page offset, and PagesCount is how many pages to read.
        /// </summary>
        private struct PagerResult
        {
            public readonly Plugin Plugin;
            public readonly String OutputPath;
            public readonly String Url;
            public readonly Int32  PagesCount;
            public readonly CancellationToken Cancel;

            /// <summary>
            /// Carries plugin, folder and token over from the page stage, replacing only the URL
            /// and the count.
            /// </summary>
            public PagerResult(PagerArgument p, String u, Int32 c)
            {
                Plugin     = p.Plugin;
                OutputPath = p.OutputPath;
                Url        = u;
                PagesCount = c;
                Cancel     = p.Cancel;
            }

            /// <summary>
            /// Used for unpaged plugins, which skip the page stage with a count of 1.
            /// </summary>
            public PagerResult(Plugin p, String o, String u, Int32 c, CancellationToken t)
            {
                Plugin     = p;
                OutputPath = o;
                Url        = u;
                PagesCount = c;
                Cancel     = t;
            }
        }

        /// <summary>
        /// Input to the download stage; takes the plugin's name and not-found URL so that
        /// LoadImages works without the plugin.
        /// </summary>
        private struct CollectorResult
        {
            /// <summary>
            /// Each inner list is one group of candidate URLs; LoadImages saves at most one file
            /// per group.
            /// </summary>
            public readonly List<IList<String>> Links;
            public readonly String SiteName;
            public readonly String NotFoundURL;
            public readonly String OutputPath;
            public readonly CancellationToken Cancel;

            public CollectorResult(List<IList<String>> l, PagerResult r)
            {
                Links = l;
                SiteName = r.Plugin.Name;
                NotFoundURL = r.Plugin.NotFoundURL;
                OutputPath = r.OutputPath;
                Cancel = r.Cancel;
            }
        }


        #region Methods
            #region public
                /// <summary>
                /// Запускает Background Worker на скачивание картинок в отедльном потоке
                /// </summary>
                /// <param name="pluginName">Плагин сайта, на котором нужно собирать картинки</param>
                /// <param name="outputPath">Полный путь к папке для выходного файла(ов)</param>
                /// <param name="inputParams">Параметры сбора, необходимые для правильного формирования начального URL</param>
                public void CollectImagesAsync(String pluginName, String outputPath, params String[] inputParams)
                {
                    // An unknown name fails here with whatever the registry throws, before any
                    // worker starts or the token source changes.
                    Plugin plugin = null;

                    try
                    {
                        plugin = Plugins[pluginName];
                    }
                    catch
                    {
                        throw;
                    }

                    // plugin.URL is a composite format string whose {0}, {1}... slots take the
                    // escaped parameters; for example a template ending in "q={0}" with "red cat"
                    // gives "q=red%20cat". Fewer parameters than slots makes String.Format throw
                    // FormatException.
                    var url = String.Format(plugin.URL, inputParams
                                                                .Select(p => Uri.EscapeUriString(p))
                                                                .ToArray()
                                                   );

                    // Each run gets a new token source, so a cancellation left over from an
                    // earlier run does not stop the new one. It replaces the current one only once
                    // a worker has started, so a refused start keeps the running job's token.
                    var tokenSrc = new CancellationTokenSource();
                    var token = tokenSrc.Token;

                    // Paged plugins first learn their page count in PageWorker; others go straight
                    // to link collection with a single page.
                    if (plugin.IsPaged)
                    {
                        PagerArgument arg = new PagerArgument(plugin, url, outputPath, token);
                        try
                        {
                            // Throws if PageWorker is still busy with an earlier run, and then the
                            // stored token source stays as it was.
                            PageWorker.RunWorkerAsync(arg);
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    else
                    {
                        PagerResult arg = new PagerResult(plugin, outputPath, url, 1, token);

                        try
                        {
                            // Same rule as the paged start: a busy CollectWorker throws and the
                            // stored token source stays as it was.
                            CollectWorker.RunWorkerAsync(arg);
                        }
                        catch
                        {
                            throw;
                        }
                    }

                    CancelTokenSrc = tokenSrc;
                }

                /// <summary>
                /// Отменяет асинхронное выполнение задачи сбора картинок
                /// </summary>
                public void CancelCollecting()
                {
                    // Cancelling the token stops the parallel page and download loops mid-way;
                    // CancelAsync only sets CancellationPending, which each DoWork checks once, at
                    // its start.
                    CancelTokenSrc.Cancel();

                    // A flag set on an idle worker is cleared by its next RunWorkerAsync, so it
                    // does not block a later run.
                    if(!PageWorker.CancellationPending)
                    {
                        PageWorker.CancelAsync();
                    }

                    if(!CollectWorker.CancellationPending)
                    {
                        CollectWorker.CancelAsync();
                    }

                    if(!DownloadWorker.CancellationPending)
                    {
                        DownloadWorker.CancelAsync();
                    }
                }

                /// <summary>
                /// Обновляет список файлов плагинов
                /// </summary>
                public void ScanForPlugins()
                {
                    Plugins.ScanForPlugins();
                }

                /// <summary>
                /// Очищает ресурсы, созданные для рабочих потоков
                /// </summary>
                public void Dispose()
                {
                    // Releases the current token source and the three workers; the event handlers
                    // stay attached.
                    CancelTokenSrc.Dispose();

                    PageWorker.Dispose();
                    CollectWorker.Dispose();
                    DownloadWorker.Dispose();
                }

                #region Ctor
                /// <summary>
                /// Инициализирует ресурсы
                /// </summary>
                public Collector()
                {
                    Plugins = new PluginRegistry();

                    // An initial source, so CancelCollecting and Dispose have one to act on before
                    // any run has started.
                    CancelTokenSrc = new CancellationTokenSource();

                    // All three workers report progress and accept cancellation; their
                    // RunWorkerCompleted handlers chain the stages page, collect, download.
                    PageWorker = new BackgroundWorker();
                    PageWorker.WorkerSupportsCancellation = true;
                    PageWorker.WorkerReportsProgress = true;
                    PageWorker.DoWork += PageWorkerDoWork;
                    PageWorker.ProgressChanged += PageWorkerProgressChanged;
                    PageWorker.RunWorkerCompleted += PageWorkerRunWorkerCompleted;

                    CollectWorker = new BackgroundWorker();
                    CollectWorker.WorkerSupportsCancellation = true;
                    CollectWorker.WorkerReportsProgress = true;
                    CollectWorker.DoWork += CollectWorkerDoWork;
                    CollectWorker.ProgressChanged += CollectWorkerProgressChanged;
                    CollectWorker.RunWorkerCompleted += CollectWorkerRunWorkerCompleted;

                    DownloadWorker = new BackgroundWorker();
                    DownloadWorker.WorkerSupportsCancellation = true;
                    DownloadWorker.WorkerReportsProgress = true;
                    DownloadWorker.DoWork += DownloadWorkerDoWork;
                    DownloadWorker.ProgressChanged += DownloadWorkerProgressChanged;
                    DownloadWorker.RunWorkerCompleted += DownloadWorkerRunWorkerCompleted;
                }
                #endregion


            #endregion
                #region private
                     #region Algorithm

                        /// <summary>
                        /// Fetches the start page with the page macro's own cookies and headers,
                        /// parses it with HtmlAgilityPack and returns what the macro's Execute
                        /// gives for it, called with 1 as second argument.
                        /// </summary>
                        private Int32 GetPagesCount(Plugin plugin, String url)
                        {
                            try
                            {
                                var webRequest = (HttpWebRequest)WebRequest.Create(url);

                                webRequest.CookieContainer = plugin.PagesMacros.Cookies;
                                // Passed by ref, so AddHeaders may replace the request object
                                // itself and not only set its headers.
                                plugin.PagesMacros.AddHeaders(ref webRequest);


                                // An HTTP error status makes GetResponse throw a WebException,
                                // which reaches CollectingError through the page worker.
                                using (WebResponse webResponse = webRequest.GetResponse())
                                using (Stream dataStream = webResponse.GetResponseStream())
                                {
                                    HtmlDocument html = new HtmlDocument();
                                    html.Load(dataStream);

                                    return plugin.PagesMacros.Execute(html, 1);
                                }
                            }
                            catch
                            {
                                throw;
                            }
                        }

                        /// <summary>
                        /// Reads pageCount pages in parallel and concatenates their link groups;
                        /// progressEvent is invoked once for each page that finishes.
                        /// </summary>
                        private List<IList<String>> CollectAllLinks(
                            Plugin plugin, 
                            String url, 
                            Int32 pageCount, 
                            CancellationToken cancel,
                            Action progressEvent
                        )
                        {
                            var result = new List<IList<String>>();

                            try
                            {
                                // Indexes run from PageStart for pageCount values, e.g. PageStart
                                // 1 and 3 pages give 1, 2, 3; up to eight pages are fetched at
                                // once. ForAll does not keep the AsOrdered order, so groups land
                                // in result in the order pages finish.
                                var parallelPageIndexes = Enumerable
                                                                        .Range(plugin.PageStart, pageCount)
                                                                        .AsParallel()
                                                                        .AsOrdered()
                                                                        .WithDegreeOfParallelism(8)
                                                                        .WithCancellation(cancel);

                                Uri baseUri = new Uri(url);

                                parallelPageIndexes.ForAll(i =>
                                {
                                    // Skips pages not yet started once the run is cancelled; PLINQ
                                    // then throws OperationCanceledException, which
                                    // CollectWorkerDoWork reports as a cancellation.
                                    cancel.ThrowIfCancellationRequested();

                                    // The offset fills {0}: with PageStep 20, index 3 gives 60.
                                    var page = String.Format(url, i * plugin.PageStep);
                                    var img_ref = CollectLinksFromPage(plugin, page, cancel);

                                    // result is shared by all parallel pages, so appends are
                                    // serialised.
                                    lock (result)
                                    {
                                        result.AddRange(img_ref);
                                    }
                                    // Called outside the lock, once per page, even if the page
                                    // yielded no link.
                                    progressEvent();
                                });

                                // No link from any page is treated as an error;
                                // EmptyResultException reaches CollectingError.
                                if (!result.Any())
                                {
                                    throw new EmptyResultException();
                                }

                                return result;

                            }
                            catch
                            {
                                throw;
                            }
                        }

                        /// <summary>
                        /// Downloads one page and returns its links grouped by position: group j
                        /// holds the j-th link from each images macro, so the macros' lists are
                        /// read as parallel candidates.
                        /// </summary>
                        private List<IList<String>> CollectLinksFromPage(Plugin plugin, String url, CancellationToken cancel)
                        {
                            var result = new List<IList<String>>(); //создание списка списков...

                            try
                            {
                                var uri = new Uri(url);
                                var webrequest = (HttpWebRequest)WebRequest.Create(uri);                                

                                // Uses the plugin's own cookie container and headers, not those of
                                // the page macro.
                                webrequest.CookieContainer = plugin.Cookies;
                                plugin.AddHeaders(ref webrequest);

                                using (var webresponse = (HttpWebResponse)webrequest.GetResponse())
                                {
                                    // Delay goes to Thread.Sleep and so is in milliseconds; it
                                    // blocks this page's thread while the response is still open.
                                    if (plugin.Delay > 0)
                                    {
                                        Thread.Sleep(plugin.Delay);
                                    }

                                    using (var dataStream = webresponse.GetResponseStream())
                                    {
                                        HtmlDocument html = new HtmlDocument();
                                        // The page is decoded as UTF-8 whatever charset the server
                                        // declares.
                                        html.Load(dataStream, Encoding.UTF8);

                                        for (Int32 i = 0; i < plugin.ImagesMacrosList.Count; i++)
                                        {
                                            // A macro returning null counts as finding nothing.
                                            var image_refs = plugin.ImagesMacrosList[i].Execute(html, null)
                                                                                    ?? new List<String>();

                                            // With deep scan, each found link is a detail page
                                            // that is fetched to pull out the image links; the
                                            // deep macro with the same Index is used, or the first
                                            // deep macro when none matches.
                                            if (plugin.DeepScan && plugin.DeepImagesMacrosList.Any())
                                            {
                                                //Метод GetDeepLink скачивает html страницы,
                                                //на которых расположены картинки. По ссылкам, которые мы парсили ранее
                                                ImagesListMacros macros = null;
                                                if (plugin.DeepImagesMacrosList.Any(m => m.Index == plugin.ImagesMacrosList[i].Index))
                                                {
                                                    macros = plugin.DeepImagesMacrosList
                                                                   .First(m => m.Index == plugin.ImagesMacrosList[i].Index);
                                                }
                                                else
                                                {
                                                    macros = plugin.DeepImagesMacrosList.First();
                                                }

                                                // This replaces image_refs, so j below indexes the
                                                // deep results, which need not match the detail
                                                // pages one to one.
                                                image_refs = GetDeepLink(macros, image_refs, cancel);
                                            }

                                            for (Int32 j = 0; j < image_refs.Count; j++)
                                            {
                                                // Groups are created on demand: macros returning 3
                                                // and then 5 links give 5 groups, the last two
                                                // holding one link each.
                                                if (result.Count < j+1)
                                                {
                                                    result.Add(new List<String>());
                                                }

                                                if (image_refs[j].StartsWith("./"))
                                                {
                                                    result[j].Add(String.Format(
                                                                        "http://{0}{1}{2}",
                                                                        uri.Host,
                                                                        uri.AbsolutePath.Substring(0, uri.AbsolutePath.LastIndexOf('/') + 1),
                                                                        image_refs[j].Substring(2))
                                                                 );
                                                }
                                                else if (image_refs[j].StartsWith("/"))
                                                {
                                                    result[j].Add(String.Format(
                                                                        "http://{0}{1}",
                                                                        uri.Host,
                                                                        image_refs[j])
                                                                 );
                                                }
                                                else
                                                {
                                                    // Any other form, absolute or relative without "./",
                                                    // is kept as it is.
                                                    result[j].Add(image_refs[j]);
                                                }
                                            }
                                        }
                                    }
                                }
                                return result;
                            }
                            catch
                            {
                                throw;
                            }
                        }

                        /// <summary>
                        /// Downloads at most one file per link group, up to eight groups at once,
                        /// into outputPath/siteName.
                        /// </summary>
                        private void LoadImages(
                            List<IList<String>> links, 
                            String siteName, 
                            String notFoundUrl, 
                            String outputPath, 
                            CancellationToken cancel,
                            Action progressEvent
                        )
                        {
                            try
                            {
                                links.AsParallel().AsOrdered().WithDegreeOfParallelism(8).WithCancellation(cancel).ForAll(urls =>
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    
                                    // One client per group, so ResponseUri after each download
                                    // belongs to this group's request.
                                    using (var webclient = new RedirectWebClient())
                                    {
                                        // Tries the group's URLs in order and stops at the first
                                        // one that is saved.
                                        for (Int32 i = 0; i < urls.Count; i++)
                                        {
                                            Byte[] imgData = null;

                                            try
                                            {
                                                imgData = webclient.DownloadData(urls[i]);
                                            }
                                            catch (WebException)
                                            {
                                                // A network or HTTP failure moves on to the next
                                                // candidate; a group whose candidates all fail saves
                                                // nothing and reports no progress.
                                                continue;
                                            }
                                            catch (ArgumentException)
                                            {
                                                // An ArgumentException from DownloadData ends the
                                                // whole download stage as BadLinksException instead
                                                // of skipping the link.
                                                throw new BadLinksException();
                                            }
                                            catch
                                            {
                                                throw;
                                            }

                                            // A download whose final address after redirects is
                                            // the plugin's not-found URL is discarded and the next
                                            // candidate tried; an empty not-found URL turns the
                                            // check off.
                                            if (String.IsNullOrEmpty(notFoundUrl)
                                                || webclient.ResponseUri.AbsoluteUri != notFoundUrl)
                                            {
                                                String picPath = Path.Combine(outputPath, siteName);

                                                Directory.CreateDirectory(picPath);

                                                // The file name is the Murmur2 hash of the bytes in
                                                // brackets followed by the last path segment of the
                                                // final URL, e.g. "[12345] photo.jpg"; equal content
                                                // under the same final name writes the same file
                                                // again.
                                                uint hash = Murmur2Hash.Hash(imgData);

                                                String hashedFilename = String.Format("[{0}] {1}",
                                                                                      hash,
                                                                                      webclient.ResponseUri
                                                                                               .Segments[webclient.ResponseUri.Segments.Length - 1]
                                                                                     );

                                                String outputPathFull = Path.Combine(picPath, hashedFilename);

                                                //Внимание! Функция работает синхронно!
                                                File.WriteAllBytes(outputPathFull, imgData);

                                                // Progress counts saved files, not groups tried.
                                                progressEvent();
                                                break;
                                            }
                                        }
                                    }
                                });
                            }
                            catch
                            {
                                throw;
                            }
                        }

                        /// <summary>
                        /// Fetches each detail page, up to four at once, and returns every link the
                        /// deep macro finds; these requests send no plugin cookies or headers.
                        /// </summary>
                        private IList<String> GetDeepLink(ImagesListMacros macros, IList<String> urls, CancellationToken cancel)
                        {
                             var result = new List<String>();

                            try
                            {
                                // Results are appended as pages finish, so their order follows
                                // completion rather than the order of urls.
                                urls.AsParallel().AsOrdered().WithDegreeOfParallelism(4).WithCancellation(cancel).ForAll(url =>
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    
                                    // Each url must be absolute: these links come straight from
                                    // the images macro, before the "./" and "/" rewriting in
                                    // CollectLinksFromPage.
                                    Uri uri = new Uri(url);

                                    var webrequest = WebRequest.Create(uri);

                                    using (var webresponse = webrequest.GetResponse())
                                    using (var dataStream = webresponse.GetResponseStream())
                                    {
                                        HtmlDocument html = new HtmlDocument();
                                        html.Load(dataStream, Encoding.UTF8);

                                        var image_refs = macros.Execute(html, null)
                                                             ?? new List<String>();

                                        lock (result)
                                        {
                                            // A "./" link is taken from this detail page's folder.
                                            result.AddRange(image_refs.Select(r => r.StartsWith("./") ? new Uri(uri, r).AbsoluteUri : r));
                                        }
                                    }
                                });

                                return result;
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    #endregion

                #endregion
        #endregion

        #region BackgroundWorkers

            #region Work
                #region Page

                    /// <summary>
                    /// First stage, on a worker thread: reads the page count and hands the collect
                    /// stage the string to format for each page.
                    /// </summary>
                    private void PageWorkerDoWork(Object sender, DoWorkEventArgs e)
                    {
                        var worker = sender as BackgroundWorker;
                        var arg    = (PagerArgument)e.Argument;

                        // Catches a cancel requested before this stage began.
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        Int32 pagesCount = 1;
                        try
                        {
                            pagesCount = GetPagesCount(arg.Plugin, arg.Url);
                        }
                        catch
                        {
                            e.Cancel = true;
                            throw;
                        }

                        // PageQuery is appended to the start URL to form the string
                        // CollectAllLinks formats with each page offset.
                        PagerResult result = new PagerResult(arg, String.Concat(arg.Url, arg.Plugin.PageQuery), pagesCount);
                        e.Result = result;

                        // The only progress report of this stage.
                        worker.ReportProgress(100);
                    }

                    private void PageWorkerProgressChanged(Object sender, ProgressChangedEventArgs e)
                    {
                        if (CollectingProgress != null)
                        { 
                            // Maps this stage onto 0–20% overall: 100 becomes 20.
                            CollectingProgress(e.ProgressPercentage * 2 / 10, "Stage 1/3. Pages count detected.");
                        }
                    }

                    /// <summary>
                    /// Raised through the context captured when PageWorker started; on success it
                    /// starts the collect stage with the page result.
                    /// </summary>
                    private void PageWorkerRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
                    {
                        if (e.Cancelled)
                        {
                            if (CollectingCancelled != null)
                            { 
                                CollectingCancelled();
                            }
                            return;
                        }

                        if (e.Error != null)
                        {
                            if (CollectingError != null)
                            { 
                                CollectingError(e.Error);
                            }
                        }
                        else
                        {
                            PagerResult arg = (PagerResult)e.Result;

                            try
                            {
                                // RunWorkerAsync clears CollectWorker's cancel flag, so a
                                // cancellation requested earlier reaches this stage only through
                                // the shared token.
                                CollectWorker.RunWorkerAsync(arg);
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }

                
                #endregion

                #region Collect
                
                    /// <summary>
                    /// Second stage: collects all links and passes them, with site name and
                    /// not-found URL, to the download stage.
                    /// </summary>
                    private void CollectWorkerDoWork(Object sender, DoWorkEventArgs e)
                    { 
                        var worker = sender as BackgroundWorker;
                        var arg = (PagerResult)e.Argument;

                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        Int32 doneCounter = 0;

                        List<IList<String>> links;
                        try
                        {
                            // Progress per finished page: with 4 pages it reports 25, 50, 75, 100;
                            // Interlocked keeps the count right as pages finish on several
                            // threads.
                            links = CollectAllLinks(arg.Plugin, arg.Url, arg.PagesCount, arg.Cancel, () => 
                                worker.ReportProgress(Interlocked.Increment(ref doneCounter) * 100 / arg.PagesCount)
                            );
                        }
                        catch(OperationCanceledException)
                        {
                            // A cancelled token ends the stage as cancelled rather than as an
                            // error.
                            e.Cancel = true;
                            return;
                        }
                        catch(Exception)
                        {
                            e.Cancel = true;
                            throw;
                        }

                        // Number of link groups, i.e. images to download; the download stage's
                        // progress text depends on it.
                        ImagesCount = links.Count;

                        CollectorResult result = new CollectorResult(links, arg);
                        e.Result = result;
                    }

                    private void CollectWorkerProgressChanged(Object sender, ProgressChangedEventArgs e)
                    {
                        if (CollectingProgress != null)
                        { 
                            // Maps onto 20–60% overall: 50% of pages gives 40.
                            CollectingProgress(20 + e.ProgressPercentage * 4 / 10, "Stage 2/3. Links loading...");
                        }
                    }

                    private void CollectWorkerRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
                    {
                        if (e.Cancelled)
                        {
                            if (CollectingCancelled != null)
                            { 
                                CollectingCancelled();
                            }
                            return;
                        }

                        if (e.Error != null)
                        {
                            if (CollectingError != null)
                            {
                                CollectingError(e.Error);
                            }
                        }
                        else
                        {
                            CollectorResult arg = (CollectorResult)e.Result;

                            try
                            {
                                // As with the collect stage, a cancellation requested earlier
                                // reaches the download stage only through the shared token.
                                DownloadWorker.RunWorkerAsync(arg);
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }

                
                #endregion

                #region Download
                
                    private void DownloadWorkerDoWork(Object sender, DoWorkEventArgs e)
                    {
                        var worker = sender as BackgroundWorker;
                        var arg = (CollectorResult)e.Argument;

                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        Int32 doneCounter = 0;
                        
                        try
                        {
                            // Progress per saved file as a share of all groups: 4 of 8 saved gives
                            // 50; groups that save nothing never report, so progress can stop
                            // below 100.
                            LoadImages(arg.Links, arg.SiteName, arg.NotFoundURL, arg.OutputPath
                                , arg.Cancel, () => worker.ReportProgress(Interlocked.Increment(ref doneCounter) * 100 / arg.Links.Count));
                        }
                        catch(OperationCanceledException)
                        {
                            e.Cancel = true;
                            return;
                        }
                        catch(Exception)
                        {
                            e.Cancel = true;
                            throw;
                        }

                        e.Result = 1;
                    }

                    private void DownloadWorkerProgressChanged(Object sender, ProgressChangedEventArgs e)
                    {
                        if (CollectingProgress != null)
                        { 
                            // Maps onto 60–100% overall: 50 becomes 80.
                            CollectingProgress(60 + e.ProgressPercentage * 4 / 10, "Stage 3/3. Pictures loading completed.");
                        }

                        if (DownloadingProgress != null)
                        { 
                            DownloadingProgress(e.ProgressPercentage, 
                                String.Format("{0}/{1} pictures downloaded.", 
                                              (e.ProgressPercentage * ImagesCount + 99) / 100, 
                                              ImagesCount
                                )
                            );
                        }
                    }

                    /// <summary>
                    /// End of the pipeline: raises exactly one of cancelled, error or finished for
                    /// a run that reaches the download stage.
                    /// </summary>
                    private void DownloadWorkerRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
                    {
                        if (e.Cancelled)
                        {
                            if (CollectingCancelled != null)
                            {
                                CollectingCancelled();
                            }
                            return;
                        }

                        if (e.Error != null)
                        {
                            if (CollectingError != null)
                            {
                                CollectingError(e.Error);
                            }
                        }
                        else
                        {
                            if (CollectingFinished != null)
                            {
                                CollectingFinished();
                            }
                        }
                    }
                    #endregion
            #endregion
        #endregion
    }
}
