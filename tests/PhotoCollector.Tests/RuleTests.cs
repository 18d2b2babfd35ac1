/*
 * Checks how plugin text becomes rules. Image macros select nodes and then convert and filter
 * their values; count macros reduce a list to one number; headers and cookies apply either to
 * every page or only to the count request. The Murmur2 hash used in saved names is checked too.
 * Macro cases are written as plugin files, picked through a Collector and run against small
 * documents built by Html, while the header test runs a full paged job and inspects the requests
 * the gallery recorded.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Xunit;

namespace PhotoCollector.Tests
{
    public class RuleTests : Env
    {
        static HtmlDocument Html(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            return doc;
        }

        [Fact]
        public void MacroCommandsSelectFilterConvertAndOperate()
        {
            // In the document, the first two anchors wrap a b with text and the third holds only
            // "none". With RegexMatch, 't' keeps the captured group, which is empty when nothing
            // matches, while 'f' keeps the whole text of the items that match. The b elements
            // carry no href, so //a|//b yields only the three anchors' values.
            var cases = new[]
            {
                new[] { "+//div\n%Child('a',3)\n$Text", "none" },
                new[] { "+//b\n%Parent\n$Attribute('href')\n@Substring(3)\n@Format('x/{0}')", "x/1.jpg|x/2.jpg" },
                new[] { "+//a\n$Attribute('href')\n@Distinct", "/i/1.jpg|/i/2.jpg" },
                new[] { "+//a\n$Html\n@RegexReplace('b>','i>')", "<i>One 1</i>|<i>Two 2</i>|none" },
                new[] { "+//a\n$Text\n@RegexMatch('(\\d)','t')", "1|2|" },
                new[] { "+//a\n$Text\n@RegexMatch('(\\d)','t')\n@NonEmpty", "1|2" },
                new[] { "+//a\n$Text\n@RegexMatch('\\d','f')", "One 1|Two 2" },
                new[] { "+//a|//b\n$Attribute('href')", "/i/1.jpg|/i/2.jpg|/i/2.jpg" },
            };
            // Macros are read into a list by position, so the #IMG_MACROS_9 section lands at index
            // 8, just after the eight cases.
            Write("macros.pcp", "#PCP\n" + string.Concat(cases.Select((c, i) =>
                "#IMG_MACROS_" + i + "\n" + c[0] + "\n#IMG_MACROS_END\n")) + "#IMG_MACROS_9\n+//table\n$Text\n#IMG_MACROS_END\n#PCP_END\n");
            var macros = Pick(new Collector(), "macros").ImagesMacrosList;
            var doc = Html("<div><p><a href='/i/1.jpg'><b>One 1</b></a></p><p><a href='/i/2.jpg'><b>Two 2</b></a></p>" +
                           "<p><a href='/i/2.jpg'>none</a></p></div>");

            for (int i = 0; i < cases.Length; i++)
                Assert.Equal(cases[i][1], string.Join("|", macros[i].Execute(doc, null)));
            // A selector that matches nothing makes Execute return null, not an empty list.
            Assert.Null(macros[cases.Length].Execute(doc, null));
        }

        [Fact]
        public void CountEvaluatorsTurnTheListIntoANumber()
        {
            // The i values are 12, 45, 7 and 40. For i[2], 45/10 gives 5 rounded up with 'c' and 4
            // rounded down with 'f'; 40/10 is exactly 4. With no match at all, ~First still yields
            // 1.
            var cases = new[]
            {
                new[] { "+//i\n$Text\n~First", "12" },
                new[] { "+//i\n$Text\n~Max", "45" },
                new[] { "+//i\n$Text\n~Min", "7" },
                new[] { "+//i\n$Text\n~Count", "4" },
                new[] { "+//i[2]\n$Text\n~Divide(10,'c')", "5" },
                new[] { "+//i[2]\n$Text\n~Divide(10,'f')", "4" },
                new[] { "+//i[4]\n$Text\n~Divide(10,'c')", "4" },
                new[] { "+//table\n$Text\n~First", "1" },
            };
            // Each case is written to its own plugin file, picked later by its name countN.
            for (int i = 0; i < cases.Length; i++)
                Write("count" + i + ".pcp", "#PCP\n#COUNT_MACROS\n" + cases[i][0] + "\n#COUNT_MACROS_END\n#PCP_END\n");
            var collector = new Collector();
            var doc = Html("<i>12</i><i>45</i><i>7</i><i>40</i>");

            for (int i = 0; i < cases.Length; i++)
                Assert.Equal(cases[i][1], Pick(collector, "count" + i).PagesMacros.Execute(doc, 1).ToString());
        }

        [Fact]
        public async Task PluginHeadersAndCookiesReachEveryPageAndCountOnesTheCountRequestOnly()
        {
            // The count page reads 2, so with PageStart=0 and PageStep=1 the run requests ?p=0 and
            // ?p=1.
            Site.Serve("/h", "<b>2</b>");
            Site.Serve("/h?p=0", "<a href='{root}/i/h0.jpg'></a>");
            Site.Serve("/h?p=1", "<a href='{root}/i/h1.jpg'></a>");
            Site.Picture("h0.jpg");
            Site.Picture("h1.jpg");

            // Headers and cookies in #HEADERS and #COOKIES are expected on page requests only, and
            // the ones inside #COUNT_MACROS only on the count request.
            Assert.Equal("finished", await Run("#PCP\nURL={root}/h\nIsPaged=1\nPageQuery=?p={0}\nPageStart=0\nPageStep=1\n" +
                "#HEADERS\n<'X-Token':'t1'>\n<'User-Agent':'Tester'>\n<'If-Modified-Since':'2026-08-01T00:00:00Z'>\n#HEADERS_END\n" +
                "#COOKIES\n['session','abc','/','127.0.0.1']\n#COOKIES_END\n" +
                "#COUNT_MACROS\n<'X-Count':'yes'>\n['cnt','1','/','127.0.0.1']\n+//b\n$Text\n~First\n#COUNT_MACROS_END\n" + Links));

            var count = Site.Hit("/h");
            Assert.Equal("yes", count["X-Count"]);
            Assert.Equal("cnt=1", count["Cookie"]);
            Assert.Null(count["X-Token"]);
            foreach (var page in new[] { Site.Hit("/h?p=0"), Site.Hit("/h?p=1") })
            {
                Assert.Equal("t1", page["X-Token"]);
                Assert.Equal("Tester", page["User-Agent"]);
                // The plugin gives this header's value in ISO form, and it is expected to arrive
                // in HTTP date format.
                Assert.Equal("Sat, 01 Aug 2026 00:00:00 GMT", page["If-Modified-Since"]);
                Assert.Equal("session=abc", page["Cookie"]);
                Assert.Null(page["X-Count"]);
            }
        }

        [Fact]
        public void Murmur2HashIsTheStandardOneWithThisSeedAndZeroForNothing()
        {
            // An empty input hashes to zero, and the other expected values fix the hash output for
            // the seed the code uses.
            Assert.Equal(0u, Murmur2Hash.Hash(new byte[0]));
            Assert.Equal(new uint[] { 2886362700, 2108569462, 514346535, 1027186345, 477299998 },
                new[] { "a", "ab", "abc", "abcd", "abcde" }.Select(s => Murmur2Hash.Hash(Encoding.ASCII.GetBytes(s))));
        }
    }
}
