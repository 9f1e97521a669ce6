/*
 * Defines the result returned from category operations and its GraphQL mapping. The result pairs a
 * list of per-operation action results with the list of categories involved.
 */
using System.Collections.Generic;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents an action result data transfer object related to category management.
/// </summary>
public class CategoryActionResultDto
{
    /// <summary>
    /// Both lists are required members, so the compiler rejects any object initializer that leaves
    /// either of them unset.
    /// </summary>
    required public List<ActionResultDto> ActionResultDtoList { get; set; }
    required public List<CategoryDto> CategoryDtoList { get; set; }
}

public class CategoryActionResultDtoType : ObjectType<CategoryActionResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<CategoryActionResultDto> descriptor)
    {
        // Clients see this type as "CategoryInputActionResult", not by its class name.
        descriptor
            .Name("CategoryInputActionResult")
            .Description("Represents the outcome of an operation involving category management.");

        descriptor
            .Field(f => f.ActionResultDtoList)
            .Description("A collection of action results for the executed operations.");

        descriptor
            .Field(f => f.CategoryDtoList)
            .Description("A collection of category details processed during the operation.");

    }
}
