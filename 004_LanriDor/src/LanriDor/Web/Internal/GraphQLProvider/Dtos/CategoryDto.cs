namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the CategoryDto
/// </summary>
public class CategoryDto
{
    /// <summary>
    /// Gets or sets the unique identifier of the category.
    /// </summary>
    public required long Id { get; set; }

    /// <summary>
    /// Gets or sets the name of the category.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Gets or sets the fully qualified path of the category.
    /// </summary>
    public required string Path { get; set; }

    /// <summary>
    /// Gets or sets the order value used to determine the display hierarchy of the category.
    /// </summary>
    public required double OrderValue { get; set; }
}

/// <summary>
/// Schema name is "CategoryDto", keeping the suffix that most of the other types here drop. Clients
/// refer to this exact name.
/// </summary>
public class CategoryDtoType : HotChocolate.Types.ObjectType<CategoryDto>
{
    /// <summary>
    /// Configures the descriptor for the CategoryDtoType, defining the schema attributes for fields such as Id, Name, Path, and OrderValue.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the properties of the CategoryDtoType.</param>
    protected override void Configure(
        HotChocolate.Types.IObjectTypeDescriptor<CategoryDto> descriptor)
    {
        descriptor
            .Name("CategoryDto")
            .Description("Represents a category with its associated details.");

        descriptor
            .Field(c => c.Id)
            .Description("The unique identifier of the category.");

        descriptor
            .Field(c => c.Name)
            .Description("The name of the category.");

        descriptor
            .Field(c => c.Path)
            .Description("The path of the category.");

        // A double, so display order comes from this value and not from Id.
        descriptor
            .Field(c => c.OrderValue)
            .Description("The order value of the category.");
    }
}

/// <summary>
/// Represents the input data required for a category operation.
/// </summary>
public class CategoryInputDto
{
    /// <summary>
    /// Every member is nullable, and nothing here requires any of them to be set. BeforeOrderId and
    /// AfterOrderId are not checked against each other.
    /// </summary>
    public string? Name { get; set; }

    public long? ParentId { get; set; }

    public long? BeforeOrderId { get; set; }

    public long? AfterOrderId { get; set; }
}
