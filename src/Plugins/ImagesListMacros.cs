/*
 * A macro that returns the processed string list unchanged: Execute yields the converter's output
 * after filters and operations. If the XPath matches nothing, it returns the caller's default
 * instead.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace PhotoCollector.Plugins
{
    public class ImagesListMacros : Macros<IList<string>>
    {
        private readonly Command<IList<string>, IList<string>> DefaultEvaluator;

        /// <summary>
        /// Only the getter is overridden, so this always reads as the identity command, whatever is
        /// assigned.
        /// </summary>
        public override Command<IList<string>, IList<string>> Evaluator
        {
            get { return DefaultEvaluator; }
        }

        public ImagesListMacros(int index)
        {
            Index = index;

            DefaultEvaluator = new Command<IList<string>, IList<string>>(list => list);
        }

        public override IList<string> Execute(HtmlAgilityPack.HtmlDocument doc, IList<string> defaultValue)
        {
            return base.Execute(doc, defaultValue);
        }
    }
}
