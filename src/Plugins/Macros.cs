using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace PhotoCollector.Plugins    
{
    /// <summary>
    /// Pipeline order: XPath selection, then Filters, then Converter, then Operations, then
    /// Evaluator; T is the final result type.
    /// </summary>
    public abstract class Macros<T>
    {
        /// <summary>
        /// Индекс страницы, на которой располагается макрос
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// XPath валидного HTML, который содержит рассчетные данные
        /// </summary>
        public string XPath { get; set; }

        /// <summary>
        /// Последовательность обработчиков в порядке их выполнения
        /// </summary>
        public List<Command<IList<string>, IList<string>>> Operations { get; protected set; }

        public List<Command<IList<HtmlAgilityPack.HtmlNode>, IList<HtmlAgilityPack.HtmlNode>>> Filters { get; protected set; }

        public Command<IList<HtmlNode>, IList<string>> Converter { get; set; }

        public virtual Command<IList<string>, T> Evaluator { get; set; }

        
        public Macros()
        {
            // -1 marks a macros not yet bound to a page.
            this.Index = -1;
            this.XPath = "/";
            Operations = new List<Command<IList<string>, IList<string>>>();
            Filters = new List<Command<IList<HtmlAgilityPack.HtmlNode>, IList<HtmlAgilityPack.HtmlNode>>>();
        }

        /// <summary>
        /// Получает результат выполнения макросов, применяемый к HtmlDocument
        /// </summary>
        /// <param name="doc">HtmlDocument</param>
        /// <param name="defaultValue">базовое значение функции, которое вернется в случае обнаружения отсутствия Xpath в doc</param>
        /// <returns>Результат выполнения функции</returns>
        public virtual T Execute(HtmlDocument doc, T defaultValue)
        {
            // SelectNodes yields null, not an empty collection, when nothing matches; that is the
            // only case that returns defaultValue.
            var nodes = doc.DocumentNode.SelectNodes(XPath);
            if (nodes == null) return defaultValue;
            
            // Copied into a list so each filter receives and returns an IList.
            IList<HtmlNode> koll = nodes.OfType<HtmlNode>().ToList();

            foreach (var filterCommand in Filters)
                koll = filterCommand.Execute(koll);

            // Converter has no default and must be set before Execute, even when filters leave the
            // list empty.
            var sresult = Converter.Execute(koll);

            // Each operation consumes the previous one's output, so their order matters.
            foreach (var command in Operations)
                sresult = command.Execute(sresult);
                        
            return
                Evaluator.Execute(sresult);
        }
    }
}
