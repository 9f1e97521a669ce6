/*
 * Pairs a metadata output type with file contents held as a list of bytes.
 */
using Catalog.Model;
using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MetaTagsDto
{
    public MetadataOutputType MetadataOutputType { get; set; }
    public List<byte> File { get; set; }
}
