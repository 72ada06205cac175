/*
 * Defines an exception that carries one string, set when it is constructed and read through By.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PmsCollector.Core;

namespace PmsCollector.Flow
{
    public sealed class StoppedException : Exception
    {
        /// <summary>
        /// The base message is left unset, and a null argument is stored as is, so By may be null.
        /// </summary>
        public StoppedException(string by) => By = by;

        public string By { get; }
    }
}
