/*
 * Input shapes for setting up to two aliases on one layer. Each slot wraps an optional alias
 * record, and ConfirmReassignAlias defaults to false. GraphQLIgnore hides AliasOneOrTwo from the
 * schema, so clients cannot set it, and it stays 0 unless server code assigns it.
 */
using HotChocolate;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerAliasesInputDto
{
    public long LayerId { get; set; }
    public LayerAlias1? LayerAlias1 { get; set; }
    public LayerAlias2? LayerAlias2 { get; set; }
    public bool ConfirmReassignAlias { get; set; } = false;
}

public class LayerAlias1
{
    public LayerAliasInputDto? LayerAliasInputDto { get; set; }
}

public class LayerAlias2
{
    public LayerAliasInputDto? LayerAliasInputDto { get; set; }
}

public class LayerAliasInputDto
{
    public long? Id { get; set; }
    public string Name { get; set; }
    public int Seq { get; set; }
    public bool IsGlobalAlias { get; set; } = false;
    public bool IsDeleted { get; set; } = false;
    [GraphQLIgnore]
    public int AliasOneOrTwo { get; set; }
}
