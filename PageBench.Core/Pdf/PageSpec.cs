using System.Globalization;

namespace PageBench.Core.Pdf;

/// <summary>
/// <c>2,5-7</c>, <c>3-1</c>, <c>odd</c>, <c>last</c> - the small language every tool uses to say
/// which pages it means. Results are 0-based.
/// </summary>
/// <remarks>
/// Pages are asked for in NUMBERED pages, the way a person reads them off the screen: page 1 is
/// the first page of the file.
/// </remarks>
public static class PageSpec
{
	/// <summary>The pages a spec selects, 0-based, in the order the spec was written.</summary>
	public static List<int> Parse(string? spec, int pageCount, bool allowRepeats = true)
	{
		// This check comes before "all", so an empty document fails instead of yielding an empty
		// list.
		if (pageCount < 1)
		{
			throw new PdfEngineException(PdfFailure.BadArgument, "The document has no pages.");
		}
		if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
		{
			return Enumerable.Range(0, pageCount).ToList();
		}
		var pages = new List<int>();
		// Empty pieces are dropped, so "2,,5" works, while "," alone selects nothing and fails
		// below.
		foreach (var part in spec.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
		{
			string text = part.ToLowerInvariant();
			if (text == "odd")
			{
				// Odd and even count from page 1: with 5 pages, "odd" gives indexes 0,2,4.
				for (int p = 0; p < pageCount; p += 2) { pages.Add(p); }
				continue;
			}
			if (text == "even")
			{
				for (int p = 1; p < pageCount; p += 2) { pages.Add(p); }
				continue;
			}
			int dash = text.IndexOf('-', StringComparison.Ordinal);
			// A leading dash is not a range; "-3" falls through to Number and is rejected there.
			if (dash > 0)
			{
				int from = Number(text[..dash], pageCount, spec);
				int to = Number(text[(dash + 1)..], pageCount, spec);
				if (from <= to)
				{
					for (int p = from; p <= to; p++) { pages.Add(p - 1); }
				}
				else
				{
					// A reversed range counts down: "3-1" gives indexes 2,1,0.
					for (int p = from; p >= to; p--) { pages.Add(p - 1); }
				}
				continue;
			}
			pages.Add(Number(text, pageCount, spec) - 1);
		}
		if (pages.Count == 0)
		{
			throw new PdfEngineException(PdfFailure.BadArgument,
				$"The page list '{spec}' selects no pages.");
		}
		// "1-3,2" repeats page 2 and fails only when repeats are not allowed.
		if (!allowRepeats && pages.Distinct().Count() != pages.Count)
		{
			throw new PdfEngineException(PdfFailure.BadArgument,
				$"The page list '{spec}' names a page more than once.");
		}
		return pages;
	}

	private static int Number(string text, int pageCount, string whole)
	{
		text = text.Trim();
		if (text == "end" || text == "last")
		{
			return pageCount;
		}
		if (text == "first")
		{
			return 1;
		}
		// No sign, spaces or separators are allowed, and a number too big for int reads as "not a
		// page number".
		if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int page))
		{
			throw new PdfEngineException(PdfFailure.BadArgument,
				$"'{text}' in the page list '{whole}' is not a page number.");
		}
		if (page < 1 || page > pageCount)
		{
			throw new PdfEngineException(PdfFailure.OutOfRange,
				$"Page {page} does not exist: the document has {pageCount} page{(pageCount == 1 ? "" : "s")}.");
		}
		return page;
	}

	/// <summary>The pages back in spec form - the report says what was chosen, not what was typed.</summary>
	public static string Describe(IReadOnlyList<int> pages0)
	{
		if (pages0.Count == 0)
		{
			return "";
		}
		var parts = new List<string>();
		int runStart = pages0[0], runEnd = pages0[0];
		// The loop goes one step past the end to write out the last run.
		for (int i = 1; i <= pages0.Count; i++)
		{
			// Only ascending steps merge: [4,5,6,0] gives "5-7,1" and [2,1,0] gives "3,2,1".
			if (i < pages0.Count && pages0[i] == runEnd + 1)
			{
				runEnd = pages0[i];
				continue;
			}
			parts.Add(runStart == runEnd
				? (runStart + 1).ToString(CultureInfo.InvariantCulture)
				: $"{runStart + 1}-{runEnd + 1}");
			if (i < pages0.Count)
			{
				runStart = runEnd = pages0[i];
			}
		}
		return string.Join(",", parts);
	}

	/// <summary>The file split every <paramref name="n"/> pages: <c>every 1</c> is the classic burst.</summary>
	public static List<List<int>> EveryN(int pageCount, int n)
	{
		if (n < 1)
		{
			throw new PdfEngineException(PdfFailure.BadArgument, "Pages per file must be 1 or more.");
		}
		var groups = new List<List<int>>();
		for (int start = 0; start < pageCount; start += n)
		{
			// The last group takes the remainder: 10 pages every 4 gives 4, 4 and 2.
			groups.Add(Enumerable.Range(start, Math.Min(n, pageCount - start)).ToList());
		}
		return groups;
	}
}
