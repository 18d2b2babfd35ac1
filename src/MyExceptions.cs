/*
 * Two empty exception types mark a run that found no links or had unusable links.
 */
using System;

namespace PhotoCollector
{
    class EmptyResultException : Exception
    {
        public EmptyResultException() { }
    }

    class BadLinksException : Exception
    {
        public BadLinksException() { }
    }
}
