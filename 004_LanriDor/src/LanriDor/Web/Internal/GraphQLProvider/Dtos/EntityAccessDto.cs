using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents item access information
/// </summary>
public class EntityAccessDto
{
    /// <summary>
    /// Gets or sets the type of the entity.
    /// </summary>
    public int TypeOfEntity { get; set; }

    /// <summary>
    /// Gets or sets the ID of the entity.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Gets or sets the name of the entity.
    /// </summary>
    public string? EntityName { get; set; }

    /// <summary>
    /// Gets or sets the parent entity of the current entity.
    /// </summary>
    public string? ParentEntity { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the checkbox is checked.
    /// </summary>
    public bool IsChecked { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the checkbox is partially checked.
    /// </summary>
    public bool IsPartialChecked { get; set; }

    /// <summary>
    /// Gets or sets the display name of the item.
    /// </summary>
    public string? Display { get; set; }

    /// <summary>
    /// Gets or sets the description of the item.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the name of the parent entity.
    /// </summary>
    public string? ParentEntityName { get; set; }
}

/// <summary>
/// One entry in an access selection. It pairs an entity with its checkbox state and refers to its
/// parent through ParentEntity and ParentEntityName.
/// </summary>
public class EntityAccessDtoType : ObjectType<EntityAccessDto>
{
    protected override void Configure(
        IObjectTypeDescriptor<EntityAccessDto> descriptor)
    {
        descriptor
            .Name("EntityAccess")
            .Description("Represents the access control details for an entity, such as a layer or a data source.");

        // A raw int rather than an enum, so the schema gives clients no list of valid values.
        descriptor
            .Field(f => f.TypeOfEntity)
            .Description("The type of the entity, represented by an integer value.");

        descriptor
            .Field(f => f.EntityId)
            .Description("The unique identifier of the entity.");

        descriptor
            .Field(f => f.EntityName)
            .Description("The name of the entity.");

        // A string, unlike the long EntityId, and nullable.
        descriptor
            .Field(f => f.ParentEntity)
            .Description("The unique identifier or reference of the parent entity, if applicable.");

        // IsChecked and IsPartialChecked are independent bools. Nothing here stops both being true
        // at once.
        descriptor
            .Field(f => f.IsChecked)
            .Description("Indicates whether the entity is fully checked for access.");

        descriptor
            .Field(f => f.IsPartialChecked)            
            .Description("???");


        descriptor
            .Field(f => f.Display)
            .Description("The display text or label for the entity.");

        descriptor
            .Field(f => f.Description)
            .Description("A brief description of the entity.");

        descriptor
            .Field(f => f.ParentEntityName)
            .Description("The name of the parent entity, if applicable.");
    }
}
