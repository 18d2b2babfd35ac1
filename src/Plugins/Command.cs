/*
 * Wraps a function from IN to OUT in a struct so it can be stored and later invoked through
 * Execute.
 */
using System;
using System.Xml.Serialization;
using HtmlAgilityPack;


using System.Xml.Schema;

namespace PhotoCollector.Plugins
{
    public struct Command<IN, OUT>
    {
        readonly Func<IN, OUT> Func;

        public Command(Func<IN, OUT> func)
        {
            Func = func;
        }

        public OUT Execute(IN input)
        {
            return Func(input);
        }
    }
}
