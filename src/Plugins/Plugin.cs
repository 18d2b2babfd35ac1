/*
 * Reads a line-based plugin definition file into the settings a scraper needs: start URL, paging
 * rules, delay, headers, cookies, user parameters and chains of HTML extraction steps. Load walks
 * the file up to the "#PCP_END" line and hands each line to ParseLine, which either sets a
 * key=value property or consumes a whole section, up to its end marker, through that section's
 * parser. Macros sections become delegates that run later on fetched pages: an XPath selects
 * nodes, filters move between nodes, a converter turns nodes into strings, operations rewrite the
 * strings, and for the page count an evaluator reduces them to one number. Any exception while
 * parsing fails the load with a FileFormatException, and IsLoaded turns true only after a load
 * that threw nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;

using HtmlAgilityPack;

namespace PhotoCollector.Plugins
{
    public class Plugin
    {
        /// <summary>
        /// Stays false after a failed Load, since it is set only after the read loop returns
        /// without an exception.
        /// </summary>
        internal bool IsLoaded { get; private set; }

        public string Name { get; private set; }
        public string FilePath { get; private set; }
        public string URL { get; private set; }
        public string NotFoundURL { get; private set; }
        public bool DeepScan { get; private set; }

        public bool IsPaged { get; private set; }
        public string PageQuery { get; private set; }
        /// <summary>
        /// PageStart and PageStep are parsed as integers and stay 0 when the file has no such
        /// lines.
        /// </summary>
        public int PageStart { get; private set; }
        public int PageStep { get; private set; }

        public int Delay { get; private set; }

        /// <summary>
        /// Gets one entry per "#IMG_MACROS" section in file order, each tagged with the level taken
        /// from its header line.
        /// </summary>
        public List<ImagesListMacros> ImagesMacrosList { get; private set; }
        public List<ImagesListMacros> DeepImagesMacrosList { get; private set; }
        /// <summary>
        /// One instance is shared by every "#COUNT_MACROS" section, so a later section's XPath,
        /// converter or evaluator replaces an earlier one, while filters and operations accumulate.
        /// </summary>
        public PagesCountMacros PagesMacros { get; private set; }
        /// <summary>
        /// Keys are unique, so a header name repeated in the file makes Dictionary.Add throw and
        /// fails the load.
        /// </summary>
        public Dictionary<string, string> Headers { get; protected set; }
        public CookieContainer Cookies { get; private set; }
        public List<Parameter> Parameters { get; private set; }

        /// <summary>
        /// Nothing is read here; name is only the starting value, and a "Name=" line in the file
        /// replaces it during Load. Delay stays -1 when the file has no Delay line.
        /// </summary>
        public Plugin(string name, string file)
        {
            Name = name;
            FilePath = file;
            NotFoundURL = string.Empty;
            Delay = -1;

            Parameters = new List<Parameter>();
            ImagesMacrosList = new List<ImagesListMacros>();
            DeepImagesMacrosList = new List<ImagesListMacros>();

            PagesMacros = new PagesCountMacros();

            Headers = new Dictionary<string, string>();
            Cookies = new CookieContainer();
        }

        /// <summary>
        /// HttpWebRequest rejects several standard headers when they are set through its Headers
        /// collection, so those names are routed to the matching request properties and every other
        /// name goes through the indexer, which overwrites a value already there. Names are
        /// compared case-sensitively, so only these exact spellings reach the properties.
        /// </summary>
        public void AddHeaders(ref HttpWebRequest request)
        {
            foreach (var pair in Headers)
                switch (pair.Key)
                {
                    case "Accept": request.Accept = pair.Value; break;
                    case "Connection": request.Connection = pair.Value; break;
                    // Content-Length, Date and If-Modified-Since are parsed from text, so a
                    // malformed value throws here at request time and not at load time.
                    case "Content-Length": request.ContentLength = Int64.Parse(pair.Value); break;
                    case "Content-Type": request.ContentType = pair.Value; break;
                    case "Date": request.Date = DateTime.Parse(pair.Value); break;
                    case "Expect": request.Expect = pair.Value; break;
                    case "Host": request.Host = pair.Value; break;
                    case "If-Modifed-Since":
                    case "If-Modified-Since": request.IfModifiedSince = DateTime.Parse(pair.Value); break;
                    case "Referer": request.Referer = pair.Value; break;
                    case "Transfer-Encoding": request.TransferEncoding = pair.Value; break;
                    case "User-Agent": request.UserAgent = pair.Value; break;
                    default: request.Headers[pair.Key] = pair.Value; break;
                }
        }

        /// <summary>
        /// If the file ends before "#PCP_END", ReadLine returns null and ParseLine throws on it, so
        /// a missing end marker is reported as a bad file too.
        /// </summary>
        internal void Load()
        {
            try
            {
                using (var reader = new StreamReader(FilePath))
                {
                    string line;
                    while ((line = reader.ReadLine()) != "#PCP_END")
                        ParseLine(line, reader);
                }
            }
            catch
            {
                // Every exception, including an I/O error while opening the file, is replaced by
                // this one, so the original error and its message are not kept.
                throw new FileFormatException("Bad plugin file: " + FilePath);
            }

            IsLoaded = true;
        }

        /// <summary>
        /// Section markers are tested before the key=value form, so a marker never reaches the
        /// switch. Each section loop reads through its own end marker, leaving the reader just past
        /// it so Load resumes with the next top-level line.
        /// </summary>
        private void ParseLine(string line, StreamReader reader)
        {
            try
            {
                if (line == "#PCP")
                    return;

                if (line == "#DESCRIPTION")
                {
                    // At the end of the file ReadLine gives null, which ends the load as a bad file.
                    while ((reader.ReadLine() ?? throw new EndOfStreamException()) != "#DESCRIPTION_END");
                    return;
                }

                if (line == "#PARAMS")
                {
                    while ((line = reader.ReadLine()) != "#PARAMS_END")
                        ParseParameter(line);
                    return;
                }

                // The pattern is unanchored and its suffix optional, so "#IMG_MACROS" and
                // "#IMG_MACROS_3" both open a section; the level is the first run of digits in the
                // line, e.g. 3 here, or -1 when there is none. "#DEEP_IMG_MACROS" does not match,
                // as its '#' is not directly before IMG.
                if (Regex.IsMatch(line, @"#IMG_MACROS(?:_\d+)?"))
                {
                    int level = -1;
                    if (Regex.IsMatch(line, @"\d+"))
                        level = Int32.Parse(Regex.Match(line, @"\d+").Groups[0].Value);

                    ImagesMacrosList.Add(new ImagesListMacros(level));

                    // Commands go to the section just added; ParseMacrosCommand's false result for
                    // an unknown line is ignored, so such lines are skipped.
                    while ((line = reader.ReadLine()) != "#IMG_MACROS_END")
                        ParseMacrosCommand(line, ImagesMacrosList.Last());
                    return;
                }

                if (Regex.IsMatch(line, @"#DEEP_IMG_MACROS(?:_\d+)?"))
                {
                    int level = -1;
                    if (Regex.IsMatch(line, @"\d+"))
                        level = Int32.Parse(Regex.Match(line, @"\d+").Groups[0].Value);

                    DeepImagesMacrosList.Add(new ImagesListMacros(level));

                    while ((line = reader.ReadLine()) != "#DEEP_IMG_MACROS_END")
                        ParseMacrosCommand(line, DeepImagesMacrosList.Last());
                    return;
                }

                // Count commands also accept header and cookie lines, which go to PagesMacros
                // rather than to the plugin.
                if (line == "#COUNT_MACROS")
                {
                    while ((line = reader.ReadLine()) != "#COUNT_MACROS_END")
                        ParseEvaluatorMacrosCommand(line, PagesMacros);
                    return;
                }

                if (line == "#COOKIES")
                {
                    while ((line = reader.ReadLine()) != "#COOKIES_END")
                        ParseCookie(line);
                    return;
                }

                if (line == "#HEADERS")
                {
                    while ((line = reader.ReadLine()) != "#HEADERS_END")
                        ParseHeader(line);
                    return;
                }

                if (line == "#PCP_END")
                    return;

                // Only the first '=' splits, so "URL=a?b=1" stores "a?b=1". A line without '='
                // that equals one of the keys leaves one element and split[1] throws, failing the
                // load; lines with unknown keys are ignored.
                var split = line.Split(new char[] { '=' }, 2);

                switch (split[0])
                {
                    case "Name": Name = split[1]; break;
                    case "URL": URL = split[1]; break;
                    case "NotFoundURL": NotFoundURL = split[1]; break;
                    // Only the exact value "1" turns a flag on; "true" or "yes" leave it false.
                    case "DeepScan": DeepScan = split[1] == "1"; break;
                    case "Delay": Delay = Int32.Parse(split[1]); break;
                    case "IsPaged": IsPaged = split[1] == "1"; break;
                    case "PageQuery": PageQuery = split[1]; break;
                    case "PageStart": PageStart = Int32.Parse(split[1]); break;
                    case "PageStep": PageStep = Int32.Parse(split[1]); break;
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// "name=[]" makes a parameter with no fixed values, and "name={'a'|'b'}" one whose values
        /// are the quoted words in order, e.g. "size={'small'|'large'}" gives name "size" with
        /// values small and large. A value with non-word characters breaks the second form, and a
        /// line matching neither form adds nothing.
        /// </summary>
        private void ParseParameter(string line)
        {
            try
            {
                if (Regex.IsMatch(line, @"[^=]+=\[\]"))
                    Parameters.Add(new Parameter(line.Split(new char[] { '=' }, 2)[0]));
                else if (Regex.IsMatch(line, @"[^=]+=\{('[\w]+'\|?)+\}"))
                    Parameters.Add(new Parameter(line.Split(new char[] { '=' }, 2)[0],
                        Regex.Matches(line, @"'([\w]+)'\|?").OfType<Match>().
                        SelectMany(m => m.Groups.OfType<Group>().Skip(1).Select(g => g.Value)).ToArray()));
            }
            catch { throw; }
        }

        /// <summary>
        /// Returns true when the line is a known command and false otherwise, so
        /// ParseEvaluatorMacrosCommand can try its own commands next. Each delegate captures the
        /// line and reruns its pattern when it executes, not while loading. A line starting with
        /// "+" is always the XPath even if it also holds a command. Filters and operations are
        /// appended in file order, while XPath and Converter hold one value each, so the last one
        /// in a section wins.
        /// </summary>
        private bool ParseMacrosCommand<T>(string line, Macros<T> macros)
        {
            try
            {
                if (line.StartsWith("+"))
                    macros.XPath = line.Substring(1);

                else if (Regex.IsMatch(line, @"%Child\('([\w]+)',([\d]+)\)"))
                    macros.Filters.Add(new Command<IList<HtmlNode>, IList<HtmlNode>>(list =>
                    {
                        var m = Regex.Match(line, @"%Child\('([\w]+)',([\d]+)\)");
                        string name = m.Groups[1].Value;
                        int index = Int32.Parse(m.Groups[2].Value);

                        // Replaces each node in place with its n-th descendant of that tag name,
                        // counting from 1, e.g. %Child('img',2) takes the second img under each
                        // node; when a node has fewer, First throws while the macros run.
                        for (int i = 0; i < list.Count; i++)
                            list[i] = list[i].Descendants().Where(ch => ch.Name == name).Skip(index - 1).First();

                        return list;
                    }));

                else if (line == "%Parent")
                    macros.Filters.Add(new Command<IList<HtmlNode>, IList<HtmlNode>>(list =>
                    {
                        // Moves every node up one level, editing the list it was given and
                        // returning that same list.
                        for (int i = 0; i < list.Count; i++)
                            list[i] = list[i].ParentNode;
                        return list;
                    }));

                else if (Regex.IsMatch(line, @"\$Attribute\('[\S]+'\)"))
                    macros.Converter = new Command<IList<HtmlNode>, IList<string>>(list =>
                    {
                        // The attribute name is any run of non-space characters between the
                        // quotes.
                        string attribute = Regex.Match(line, @"\$Attribute\('([\S]+)'\)").Groups[1].Value;
                        var result = new List<string>();
                        // A node without the attribute gives no link.
                        foreach (var node in list.Where(n => n.Attributes[attribute] != null))
                            result.Add(node.Attributes[attribute].Value);
                        return result;
                    });

                else if (line == "$Text")
                    macros.Converter = new Command<IList<HtmlNode>, IList<string>>(list =>
                    {
                        var result = new List<string>();
                        // InnerText gives each node's text without tags, whereas $Html keeps the
                        // inner markup.
                        foreach (var node in list)
                            result.Add(node.InnerText);
                        return result;
                    });

                else if (line == "$Html")
                    macros.Converter = new Command<IList<HtmlNode>, IList<string>>(list =>
                    {
                        var result = new List<string>();
                        foreach (var node in list)
                            result.Add(node.InnerHtml);
                        return result;
                    });

                else if (Regex.IsMatch(line, @"@Substring\(([\d]+)\)"))
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list =>
                    {
                        // Substring throws when the start index exceeds a string's length, e.g.
                        // @Substring(5) on "abc".
                        int startIndex = Int32.Parse(Regex.Match(line, @"@Substring\(([\d]+)\)").Groups[1].Value);
                        for (int i = 0; i < list.Count; i++)
                            list[i] = list[i].Substring(startIndex);
                        return list;
                    }));

                else if (Regex.IsMatch(line, @"@Format\('([\S]+)'\)"))
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list =>
                    {
                        string format = Regex.Match(line, @"@Format\('([\S]+)'\)").Groups[1].Value;
                        // Each value fills {0}, e.g. @Format('img/{0}') turns "a.jpg" into
                        // "img/a.jpg"; a format with spaces fails the pattern and the line is not
                        // recognized.
                        for (int i = 0; i < list.Count; i++)
                            list[i] = String.Format(format, list[i]);
                        return list;
                    }));

                else if (Regex.IsMatch(line, @"@RegexReplace\('([\S]+)','([\S]+)'\)"))
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list =>
                    {
                        var m = Regex.Match(line, @"@RegexReplace\('([\S]+)','([\S]+)'\)");
                        string regex = m.Groups[1].Value;
                        string replace = m.Groups[2].Value;

                        // Every match in each string is replaced; neither pattern nor replacement
                        // may contain whitespace.
                        for (int i = 0; i < list.Count; i++)
                            list[i] = Regex.Replace(list[i], regex, replace);

                        return list;
                    }));

                else if (Regex.IsMatch(line, @"@RegexMatch\('([\S]+)','([ft])'\)"))
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list =>
                    {
                        var m = Regex.Match(line, @"@RegexMatch\('([\S]+)','([ft])'\)");
                        string pattern = m.Groups[1].Value;
                        string flag = m.Groups[2].Value;

                        var result = new List<string>();

                        // With 'f' only matching strings are kept, so the list may shrink; with
                        // 't' each string becomes its first capture group or an empty string,
                        // keeping one entry per input, e.g. '(\d+)' on "p12" and "x" gives "12"
                        // and "", and @NonEmpty can drop the blanks afterwards.
                        if (flag == "f")
                            foreach (var str in list)
                            {
                                if (Regex.IsMatch(str, pattern))
                                    result.Add(str);
                            }
                        else
                            foreach (var str in list)
                            {
                                if (Regex.IsMatch(str, pattern))
                                    result.Add(Regex.Match(str, pattern).Groups[1].Value);
                                else result.Add(String.Empty);
                            }

                        return result;
                    }));

                else if (line == "@NonEmpty")
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list =>
                    {
                        var result = new List<string>();
                        foreach (var str in list)
                        {
                            if (!String.IsNullOrEmpty(str))
                                result.Add(str);
                        }
                        return result;
                    }));

                else if (line == "@Distinct")
                    macros.Operations.Add(new Command<IList<string>, IList<string>>(list => list.Distinct().ToList()));

                else return false;

                return true;
            }
            catch { throw; }
        }

        private void ParseEvaluatorMacrosCommand(string line, PagesCountMacros macros)
        {
            // Shared macros commands are tried first; the remaining forms set the evaluator, each
            // replacing any earlier one, and unrecognized lines are ignored.
            if (ParseMacrosCommand<int>(line, macros))
                return;

            if (line == "~First")
            {
                // Only the first string is parsed; an empty list makes First throw while
                // evaluating.
                macros.Evaluator = new Command<IList<string>, int>(list => Int32.Parse(list.First()));
                return;
            }

            if (line == "~Max")
            {
                macros.Evaluator = new Command<IList<string>, int>(list => list.Select(s => Int32.Parse(s)).Max());
                return;
            }

            if (line == "~Min")
            {
                macros.Evaluator = new Command<IList<string>, int>(list => list.Select(s => Int32.Parse(s)).Min());
                return;
            }

            if (line == "~Count")
            {
                macros.Evaluator = new Command<IList<string>, int>(list => list.Select(s => Int32.Parse(s)).Count());
                return;
            }

            if (Regex.IsMatch(line, @"~Divide\([\d]+,'[cf]'\)"))
            {
                macros.Evaluator = new Command<IList<string>, int>(list =>
                {
                    // The first string is the item count and the digits the divisor; 'f' rounds
                    // down and 'c' rounds up, e.g. 45 items with divisor 20 give 2 with 'f' and 3
                    // with 'c', while 40 gives 2 either way. A divisor of 0 throws when evaluated.
                    var m = Regex.Match(line, @"~Divide\(([\d]+),'([cf])'\)");
                    int divisor = Int32.Parse(m.Groups[1].Value);
                    string flag = m.Groups[2].Value;
                    int items = Int32.Parse(list.First());
                    if (flag == "f" || items % divisor == 0)
                        return items / divisor;
                    return items / divisor + 1;
                });
                return;
            }

            if (Regex.IsMatch(line, @"<'(.+?)':'(.+?)'>"))
            {
                ParseHeader(line, macros);
                return;
            }

            if (Regex.IsMatch(line, @"\['(.+?)','(.+?)','(.+?)','(.+?)'\]"))
            {
                ParseCookie(line, macros);
                return;
            }
        }

        /// <summary>
        /// The quoted fields are name, value, path and domain, in the order the Cookie constructor
        /// takes them.
        /// </summary>
        private void ParseCookie(string line, PagesCountMacros macros)
        {
            var m = Regex.Match(line, @"\['(.+?)','(.+?)','(.+?)','(.+?)'\]");
            var newCookie = new Cookie(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
            macros.Cookies.Add(newCookie);
        }

        /// <summary>
        /// A line in a "#COOKIES" section that does not match leaves the name empty, which the
        /// Cookie constructor rejects, so the load fails.
        /// </summary>
        private void ParseCookie(string line)
        {
            var m = Regex.Match(line, @"\['(.+?)','(.+?)','(.+?)','(.+?)'\]");
            var newCookie = new Cookie(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
            Cookies.Add(newCookie);
        }

        /// <summary>
        /// A header name repeated within the count sections makes Dictionary.Add throw and fails
        /// the load.
        /// </summary>
        private void ParseHeader(string line, PagesCountMacros macros)
        {
            var m = Regex.Match(line, @"<'(.+?)':'(.+?)'>");
            macros.Headers.Add(m.Groups[1].Value, m.Groups[2].Value);
        }

        /// <summary>
        /// Both quoted parts match lazily, so the name ends at the first "':'" in the line.
        /// </summary>
        private void ParseHeader(string line)
        {
            var m = Regex.Match(line, @"<'(.+?)':'(.+?)'>");
            Headers.Add(m.Groups[1].Value, m.Groups[2].Value);
        }
    }
}
