/*
 * Root folder for stored files, bound from the Storage configuration section.
 */
namespace AllaNia.Options;

public sealed class StorageOptions
{
    public string RootPath { get; set; } = "";
}
