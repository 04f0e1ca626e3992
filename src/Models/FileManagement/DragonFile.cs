/*
 * Holds one listed file's name, its folder path relative to the shared base folder, and its size
 * in bytes.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace DragonDrop.Models.FileManagement;

public class DragonFile
{
	public string? Name { get; set; }
	public string? Path { get; set; }
	public long Size { get; set; }
}
