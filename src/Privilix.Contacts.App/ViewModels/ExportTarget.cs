using Privilix.Contacts.Model;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One way a file can be written: its format, its vCard version and its
/// extension.
/// </summary>
public sealed class ExportTarget
{
	/// <summary>
	/// Version matters only for vCard formats; Extension is the one the written file takes.
	/// </summary>
	public ExportTarget(String key, String glyph, String name, String detail, ExportFormat format, VCardVersion version, String extension)
	{
		Key = key;
		Glyph = glyph;
		Name = name;
		Detail = detail;
		Format = format;
		Version = version;
		Extension = extension;
	}

	public String Key { get; }
	public String Glyph { get; }
	public String Name { get; }
	public String Detail { get; }
	public ExportFormat Format { get; }
	public VCardVersion Version { get; }
	public String Extension { get; }
}
