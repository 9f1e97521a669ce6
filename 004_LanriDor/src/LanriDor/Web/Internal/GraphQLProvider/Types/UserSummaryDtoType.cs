using System.Collections.Generic;

using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Holds a summary of users, their total storage use and related metadata.
/// </summary>
public class UserSummaryDto
{
    /// <summary>
    /// The individual users.
    /// </summary>
    public required List<UserDto> UserDtoList { get; set; }

    /// <summary>
    /// The cumulative file size across all users.
    /// </summary>
    public decimal? TotalFileSize { get; set; }

    /// <summary>
    /// The total number of users.
    /// </summary>
    public long TotalUsers { get; set; }

    /// <summary>
    /// Additional metadata for the summary.
    /// </summary>
    public IxvaTo.Common.Metadata Metadata { get; set; }

    /// <summary>
    /// Error messages generated during processing.
    /// </summary>
    public List<string> ErrorMessages { get; set; } = new List<string>();
}

/// <summary>
/// Represents the GraphQL object type for UserSummaryDto, which includes details about a user's activity and statistics.
/// </summary>
public class UserSummaryDtoType : ObjectType<UserSummaryDto>
{
    /// <summary>
    /// Configures the GraphQL object type for UserSummaryDto, including all its fields and descriptions.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the type and its properties.</param>
    protected override void Configure(IObjectTypeDescriptor<UserSummaryDto> descriptor)
    {
        // Named "UserSummary" in the schema regardless of the CLR class name.
        descriptor.Name("UserSummary")
            .Description("Comprehensive summary of user-related data and metadata.");

        descriptor.Field(f => f.UserDtoList)
            .Description("Detailed list of individual user information.");
        // Exposed as "storageUsed" instead of the default "totalFileSize", so clients must query
        // that name; the value is nullable because the property is decimal?.
        descriptor.Field(f => f.TotalFileSize)
            .Name("storageUsed")
            .Description("Cumulative file size across all users.");
        // Long maps to HotChocolate's Long scalar, not Int, so values beyond 32 bits survive.
        descriptor.Field(f => f.TotalUsers)
            .Description("Total number of users.");
        // The list is initialised empty, so with no errors clients get an empty list rather than
        // null.
        descriptor.Field(f => f.ErrorMessages)
            .Description("Collection of any error messages generated during processing.");
        // Metadata has no initialiser and may be null unless the producer sets it; its GraphQL
        // type comes from how its own class is bound.
        descriptor.Field(f => f.Metadata)
            .Description("Additional contextual metadata for the user summary.");
    }
}
