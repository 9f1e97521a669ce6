namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a user's details
/// </summary>
public class CurrentUserDto
{
    /// <summary>
    /// This is the current user
    /// </summary>
    public required UserDto User { get; set; }

    /// <summary>
    /// This is the current site
    /// </summary>
    public required SiteDto CurrentSite { get; set; }

    /// <summary>
    /// The users login time
    /// </summary>
    public required DateTime LoginTime { get; set; }
}

/// <summary>
/// There is no Name call, so the schema name comes from HotChocolate's naming convention. User,
/// CurrentSite and LoginTime are required and non-nullable, so all three are non-null fields.
/// </summary>
public class CurrentUserDtoType : HotChocolate.Types.ObjectType<CurrentUserDto>
{
    protected override void Configure(
        HotChocolate.Types.IObjectTypeDescriptor<CurrentUserDto> descriptor)
    {
        descriptor
            .Field(x => x.User)
            .Description("The user details, including their profile and associated information.");

        descriptor
            .Field(x => x.CurrentSite)
            .Description("The site the user is currently working on.");

        // A DateTime whose kind (UTC or local) is not fixed by this type.
        descriptor
            .Field(x => x.LoginTime)
            .Description("The date and time when the user logged in.");        
    }
}
