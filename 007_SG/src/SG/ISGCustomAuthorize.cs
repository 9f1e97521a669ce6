/*
 * Declares a hook that judges a login from helper state and returns an AuthorizeResult.
 */
namespace SG;

#nullable enable

public interface ISGCustomAuthorize
{
    AuthorizeResult Validate(ISGHelper loginHelper);
};

#nullable disable
