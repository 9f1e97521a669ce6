/*
 * Holds one file record: its paths, timestamps, size, hash and completion flag, optionally its
 * catalog layer and uploader, and two computed display strings.
 */
using System;
using HotChocolate;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

public class FileRepositoryDto
{
    required public string FullPath { get; set; }
    required public string RelativePath { get; set; }
    required public string FileName { get; set; }
    required public DateTime CreatedAt { get; set; }
    required public DateTime ModifiedAt { get; set; }
    required public long FileSize { get; set; }
    required public DateTime FileModifiedAt { get; set; }
    required public string FileHash { get; set; }
    public LayerDto CatalogItem { get; set; }
    public UserDto UserUploaded { get; set; }
    required public bool IsComplete { get; set; }
    /// <summary>
    /// Computed from FileSize on every read through Methods.CalcFileSizeSuffix; it stores nothing
    /// of its own.
    /// </summary>
    public string FileSizeSuffix
    {
        get
        {
            return Methods.CalcFileSizeSuffix(FileSize, false);
        }
    }
    public string Username
    {
        get
        {
            // When no uploader is attached, this returns the placeholder "N/A" instead of null, so
            // callers can display it directly.
            if (UserUploaded != null)
            {
                return UserUploaded.Username;
            }

            return "N/A";
        }
    }
}
