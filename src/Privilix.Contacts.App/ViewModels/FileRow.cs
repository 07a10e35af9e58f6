/*
 * Turns one loaded file's result into the text a file row shows: name and folder from its path, a
 * glyph by file kind, a detail line and a repairs line. Detail and Repairs each collect only the
 * parts that apply and join them with " · ", so a missing part leaves no stray separator. Repairs
 * is empty when there is no vCard report, and that collapses its line.
 */
using Privilix.Contacts.Files;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One file the reader opened, with what was found in it.
/// </summary>
public sealed class FileRow
{
	public FileRow(LoadResult result, string keptCopy)
	{
		Result = result;
		KeptCopy = keptCopy;
	}

	public LoadResult Result { get; }
	public string KeptCopy { get; }

	public string Name => Path.GetFileName(Result.Path);
	public string Folder => Path.GetDirectoryName(Result.Path) ?? String.Empty;

	public string Glyph => Result.Kind == FileKind.Csv ? "\uE9F9" : Result.Kind == FileKind.Excel ? "\uE80A" : "\uE77B";

	public string Detail
	{
		get
		{
			List<String> parts = new List<String> {
				Count(Result.Contacts.Count, "contact", "contacts")};
			VCardReadReport? r = Result.Report;
			if(r != null)
			{
				parts.Add(r.VersionText);
				// UTF-8 and ASCII are left out; any other encoding name the report gives is shown.
				if(r.SourceEncoding != "UTF-8" && r.SourceEncoding != "ASCII")
					parts.Add(r.SourceEncoding);
				if(r.Photos > 0)
					parts.Add(Count(r.Photos, "photo", "photos"));
			}
			else
				parts.Add(Result.Kind == FileKind.Excel ? "Excel" : "CSV");
			parts.Add(MainViewModel.Bytes(Result.Bytes));
			return String.Join(" · ", parts);
		}
	}

	public string Repairs
	{
		get
		{
			VCardReadReport? r = Result.Report;
			if(r == null)
				return String.Empty;
			List<String> parts = new List<String>();
			if(r.DecodedContacts > 0)
				parts.Add(Count(r.DecodedContacts, "contact", "contacts") + " read from other scripts or old encodings");
			if(r.Repaired > 0)
				parts.Add(Count(r.Repaired, "garbled text", "garbled texts") + " repaired");
			if(r.Lost > 0)
				parts.Add(Count(r.Lost, "name", "names") + " lost before export");
			return String.Join(" · ", parts);
		}
	}

	public Microsoft.UI.Xaml.Visibility RepairsVisibility =>
		Repairs.Length > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// Only exactly 1 takes the singular; 0 and the rest take the plural with grouped digits, so
	/// 1234 reads "1,234 contacts" in en-US.
	/// </summary>
	public static string Count(long n, string one, string many) =>
		n == 1 ? "1 " + one : n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + many;
}
