/*
 * Two immutable records: one holds a file name, arguments, run-as flag and script; the other a
 * code, output and cancelled flag.
 */
using System.Collections.Generic;

namespace Obletia.App.Views;

public sealed record Elevation(string FileName, IReadOnlyList<string> Args, bool RunAs, string Script);

public sealed record ElevationResult(int Code, string Output, bool Cancelled = false);
