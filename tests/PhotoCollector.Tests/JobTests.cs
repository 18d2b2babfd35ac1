/*
 * Runs whole jobs of the collector against the local gallery from Env and checks what each run
 * reports and leaves on disk. Each test writes plugin text into the plugins folder, serves pages
 * and pictures, then awaits Run. Run returns "finished", "cancelled" or the exception that reached
 * CollectingError, with an AggregateException unwrapped to its inner one. Saved and Pictures then
 * compare the output folder with the expected "[hash] segment" file names. Tests that only pick
 * plugins build their own Collector, which lists the .pcp files present when it is made.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PhotoCollector.Plugins;
using Xunit;

namespace PhotoCollector.Tests
{
    public class JobTests : Env
    {
        [Fact]
        public void StartListsPcpFilesAndRescanFindsNewOnes()
        {
            // With the plugins folder gone, a new Collector is expected to list nothing rather
            // than throw.
            Directory.Delete(PluginsDir);
            Assert.Empty(new Collector().PluginsList);

            Directory.CreateDirectory(PluginsDir);
            // Only .pcp files count and are listed without their extension, so notes.txt must not
            // appear.
            Write("alpha.pcp", "#PCP\n#PCP_END\n");
            Write("notes.txt", "");
            var collector = new Collector();
            Assert.Equal(new[] { "alpha" }, collector.PluginsList);

            // A file written after construction appears only after ScanForPlugins; the list order
            // isn't fixed, hence the sort.
            Write("beta.pcp", "#PCP\n#PCP_END\n");
            collector.ScanForPlugins();
            Assert.Equal(new[] { "alpha", "beta" }, collector.PluginsList.OrderBy(n => n));
        }

        [Fact]
        public async Task PickingAPluginParsesItsNameAndParametersOrFails()
        {
            // tag=[] declares a free-text String parameter, and {'big'|'small'} a Dictionary
            // parameter whose choices are the quoted values in order.
            Write("file.pcp", "#PCP\nName=Gallery\n#PARAMS\ntag=[]\nsize={'big'|'small'}\n#PARAMS_END\n#PCP_END\n");
            // Delay must be a number, and unended.pcp has no #PCP_END, so picking either is
            // expected to throw.
            Write("number.pcp", "#PCP\nDelay=abc\n#PCP_END\n");
            Write("unended.pcp", "#PCP\nName=Unended\n");
            Write("described.pcp", "#PCP\n#DESCRIPTION\nA gallery\n");
            // Listing doesn't parse: this Collector lists all four files without throwing, and the
            // errors come only on picking.
            var collector = new Collector();

            var plugin = Pick(collector, "file");
            Assert.Equal("Gallery", plugin.Name);
            Assert.Equal(new[] { "tag", "size" }, plugin.Parameters.Select(p => p.Name));
            Assert.Equal(ParameterType.String, plugin.Parameters[0].Type);
            Assert.Equal(ParameterType.Dictionary, plugin.Parameters[1].Type);
            Assert.Equal(new[] { "big", "small" }, plugin.Parameters[1].Dictionary);

            Assert.Throws<FileFormatException>(() => Pick(collector, "number"));
            Assert.Throws<FileFormatException>(() => Pick(collector, "unended"));
            // The #DESCRIPTION section never closes; picking runs on a task bounded at ten seconds
            // so that a parse that never returns fails the test instead of stalling it.
            var described = Task.Run(() => Pick(collector, "described"));
            Assert.Same(described, await Task.WhenAny(described, Task.Delay(10000)));
            await Assert.ThrowsAsync<FileFormatException>(() => described);
        }

        [Fact]
        public async Task PagedRunCountsPagesAndSavesEveryPicture()
        {
            // The count page reads 25; RegexMatch takes "25" and Divide(10,'c') rounds 2.5 up to 3
            // pages. With PageStart=1 and PageStep=20 they give page=20, 40 and 60, and "red cat"
            // goes into the URL as red%20cat.
            Site.Serve("/g?tag=red%20cat", "<span>Found: 25</span>");
            foreach (var n in new[] { 20, 40, 60 })
            {
                Site.Serve("/g?tag=red%20cat&page=" + n, "<a href='{root}/i/p" + n + ".jpg'></a>");
                Site.Picture("p" + n + ".jpg");
            }

            Assert.Equal("finished", await Run(
                "#PCP\nName=Gallery\nURL={root}/g?tag={0}\nIsPaged=1\nPageQuery=&page={0}\nPageStart=1\nPageStep=20\n" +
                "#PARAMS\ntag=[]\n#PARAMS_END\n" +
                "#COUNT_MACROS\n+//span\n$Text\n@RegexMatch('(\\d+)','t')\n~Divide(10,'c')\n#COUNT_MACROS_END\n" + Links,
                new[] { "red cat" }));

            Assert.Equal(Pictures("p20.jpg", "p40.jpg", "p60.jpg"), Saved("Gallery"));
            // Progress keeps the highest value reported, so this checks the run reached 100 at
            // some point.
            Assert.Equal(100, Progress);
        }

        [Fact]
        public async Task DeepScanDownloadsTheLinksOfTheDetailPages()
        {
            // With DeepScan=1 the list page's links lead to detail pages, and the deep macro takes
            // the pictures from them, so only big1 and big2 are saved.
            Site.Serve("/d", "<a href='{root}/v/1'></a><a href='{root}/v/2'></a>");
            Site.Serve("/v/1", "<img src='{root}/i/big1.jpg'>");
            Site.Serve("/v/2", "<img src='{root}/i/big2.jpg'>");
            Site.Picture("big1.jpg");
            Site.Picture("big2.jpg");

            Assert.Equal("finished", await Run("#PCP\nURL={root}/d\nDeepScan=1\n" +
                "#DEEP_IMG_MACROS_1\n+//img\n$Attribute('src')\n#DEEP_IMG_MACROS_END\n" + Links));

            Assert.Equal(Pictures("big1.jpg", "big2.jpg"), Saved("site"));
        }

        [Fact]
        public async Task FailedOrNotFoundCandidatesGiveWayToTheNextMacrosLink()
        {
            // Each position tries macro 1's link first and falls back to macro 2's at the same
            // position: gone.jpg is a 404 and moved.jpg redirects to NotFoundURL, so alt1 and alt2
            // take their places, while ok.jpg succeeds and alt3 is never saved.
            Site.Serve("/f", "<a href='{root}/i/gone.jpg'></a><a href='{root}/i/moved.jpg'></a><a href='{root}/i/ok.jpg'></a>" +
                "<b href='{root}/i/alt1.jpg'></b><b href='{root}/i/alt2.jpg'></b><b href='{root}/i/alt3.jpg'></b>");
            Site.Serve("/i/moved.jpg", "->{root}/i/missing.jpg");
            foreach (var picture in new[] { "missing.jpg", "ok.jpg", "alt1.jpg", "alt2.jpg", "alt3.jpg" })
                Site.Picture(picture);

            Assert.Equal("finished", await Run("#PCP\nURL={root}/f\nNotFoundURL={root}/i/missing.jpg\n" +
                "#IMG_MACROS_1\n+//a\n$Attribute('href')\n#IMG_MACROS_END\n" +
                "#IMG_MACROS_2\n+//b\n$Attribute('href')\n#IMG_MACROS_END\n#PCP_END\n"));

            Assert.Equal(Pictures("alt1.jpg", "alt2.jpg", "ok.jpg"), Saved("site"));
        }

        [Fact]
        public async Task DotSlashLinksAreTakenFromThePagesFolder()
        {
            // The code makes these links absolute on port 80, so the picture is served there.
            using (var port80 = new Gallery(80))
            {
                // ./dot.jpg on /i/list.html resolves to /i/dot.jpg, and Picture serves it at that
                // path on the port-80 gallery.
                Site.Serve("/i/list.html", "<a href='./dot.jpg'></a>");
                port80.Picture("dot.jpg");

                Assert.Equal("finished", await Run("#PCP\nURL={root}/i/list.html\n" + Links));
            }

            // A detail page's ones are taken from its own folder.
            Site.Serve("/d", "<a href='{root}/i/v1.html'></a>");
            // On the detail page /i/v1.html, ./deep.jpg is expected to resolve against that page's
            // folder on the main gallery.
            Site.Serve("/i/v1.html", "<img src='./deep.jpg'>");
            Site.Picture("deep.jpg");
            Assert.Equal("finished", await Run("#PCP\nURL={root}/d\nDeepScan=1\n" +
                "#DEEP_IMG_MACROS_1\n+//img\n$Attribute('src')\n#DEEP_IMG_MACROS_END\n" + Links));

            // Both runs save into the same site folder, so it ends up holding both pictures.
            Assert.Equal(Pictures("dot.jpg", "deep.jpg"), Saved("site"));
        }

        [Fact]
        public async Task CancelEndsTheRunWithNothingSaved()
        {
            Site.Serve("/c", "<a href='{root}/i/c.jpg'></a>");
            Site.Picture("c.jpg");

            Assert.Equal("cancelled", await Run("#PCP\nURL={root}/c\nDelay=1000\n" + Links, during: async collector =>
            {
                // Polls for up to about ten seconds (500 rounds of 20 ms) until the gallery has
                // recorded the request for /c, then cancels.
                for (int i = 0; i < 500 && !Site.Hits.Any(h => h.Key == "/c"); i++)
                    await Task.Delay(20);
                collector.CancelCollecting();
            }));

            // The half-second wait catches a finished event or a saved file that would arrive
            // late, after the cancel.
            await Task.Delay(500);
            Assert.DoesNotContain("finished", Events);
            Assert.Empty(Saved("site"));
        }

        [Fact]
        public async Task ErrorsReachCollectingError()
        {
            Site.Serve("/empty", "<p>no links</p>");
            Site.Serve("/blank", "<a href=''></a>");
            Site.Serve("/one", "<a href='{root}/i/x.jpg'></a>");
            Site.Picture("x.jpg");

            // An empty match list and a blank href each give their own exception type, while a 404
            // on the count page or on the only page arrives as a WebException with ProtocolError.
            Assert.IsType<EmptyResultException>(await Run("#PCP\nURL={root}/empty\n" + Links));
            Assert.IsType<BadLinksException>(await Run("#PCP\nURL={root}/blank\n" + Links));
            NotFound(await Run("#PCP\nURL={root}/none\nIsPaged=1\n#COUNT_MACROS\n+//b\n$Text\n~First\n#COUNT_MACROS_END\n" + Links));
            NotFound(await Run("#PCP\nURL={root}/none\n" + Links));

            // A port just probed as free has no listener, so the request fails without any HTTP
            // status.
            var refused = Assert.IsType<WebException>(await Run("#PCP\nURL=http://127.0.0.1:" + Gallery.FreePort() + "/\n" + Links));
            Assert.NotEqual(WebExceptionStatus.ProtocolError, refused.Status);

            // A plain file at the output path makes saving fail with some IOException.
            File.WriteAllText(Out, "");
            Assert.IsAssignableFrom<IOException>(await Run("#PCP\nURL={root}/one\n" + Links));
        }

        static void NotFound(object error)
        {
            // Checks that the exception carries an HTTP response and that its status is 404.
            var exception = Assert.IsType<WebException>(error);
            Assert.Equal(WebExceptionStatus.ProtocolError, exception.Status);
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)exception.Response).StatusCode);
        }

        [Fact]
        public void ClosingDisposesACollectorThatNeverRan()
        {
            // Disposing a collector that never ran must not throw, as when the window closes
            // before any collection.
            new Collector().Dispose();
        }
    }
}
