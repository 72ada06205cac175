using System;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PmsCollector.Core;

namespace PmsCollector.Flow {
/// <summary>
/// One status update in a flow, made of a phase and a message.
/// </summary>
public sealed record FlowUpdate(string Phase, string Message);

/// <summary>
/// A validator refused an AI-emitted decision. The message is a sentence
/// meant to be shown or spoken to the user.
/// </summary>
public sealed class RefusalException : InvalidOperationException {
  /// <summary>
  /// The sentence becomes Message unchanged. Because this derives from InvalidOperationException,
  /// any handler catching that type also catches refusals.
  /// </summary>
  public RefusalException(string sentence) : base(sentence) { }
}
}
