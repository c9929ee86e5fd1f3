/*
 * Pairs a competition number with its rows of table standings.
 */
using System.Collections.Generic;

namespace Belvevik;

/// <summary>
/// Equality compares Rows by list reference, not by contents.
/// </summary>
public sealed record SnapshotTable(int Competition, List<SnapshotTableRow> Rows);
