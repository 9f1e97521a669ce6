/*
 * Exposes help settings through GraphQL and gates both URL fields on AllowExternalLinks. Each URL
 * resolver reads the parent DTO and returns the stored URL only when the flag is true, and null
 * otherwise. Clients therefore never get a knowledge base or tutorial link from these fields while
 * the flag is off, even if one is stored.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class HelpSettingsDtoType : ObjectType<HelpSettingsDto>
{
    protected override void Configure(IObjectTypeDescriptor<HelpSettingsDto> descriptor)
    {
        descriptor.Description("Represents the help settings including external links.");

        descriptor
            .Field(x => x.AllowExternalLinks)
            .Description("Indicates whether external help links are allowed.");

        descriptor
            .Field(x => x.KnowledgeBaseURL)
            .Description("URL for the knowledge base.")
            .Type<StringType>()
            .Resolve(context => context.Parent<HelpSettingsDto>().AllowExternalLinks
                ? context.Parent<HelpSettingsDto>().KnowledgeBaseURL
                : null);

        descriptor
            .Field(x => x.VideoTutorialsURL)
            .Description("URL for video tutorials.")
            .Type<StringType>()
            .Resolve(context => context.Parent<HelpSettingsDto>().AllowExternalLinks
                ? context.Parent<HelpSettingsDto>().VideoTutorialsURL
                : null);
    }
}
