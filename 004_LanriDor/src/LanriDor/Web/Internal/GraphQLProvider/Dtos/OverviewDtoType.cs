/*
 * Configures how OverviewDto is exposed in the GraphQL schema under the type name Overview. Its
 * four scalar fields only get descriptions, so their GraphQL types are inferred from the
 * OverviewDto properties. The daily item list gets an explicit type and a renamed field.
 */
using HotChocolate.Types;
using System;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Configures the GraphQL object type for <see cref="OverviewDto"/>, including naming and documentation
    /// for all relevant fields.
    /// </summary>
    public class OverviewDtoType : ObjectType<OverviewDto>
    {
        protected override void Configure(IObjectTypeDescriptor<OverviewDto> descriptor)
        {
            descriptor.Name("Overview");
            descriptor.Description("Represents a statistics overview for a server or site.");

            descriptor.Field(t => t.Uptime)
                .Description("The timestamp when the current server started.");

            descriptor.Field(t => t.NumOfServers)
                .Description("The number of servers in the cluster.");

            descriptor.Field(t => t.CurrentSessions)
                .Description("The number of active sessions.");

            descriptor.Field(t => t.MaxSessions)
                .Description("The maximum number of allowed sessions.");

            // The list and each element are declared non-null. A null list or a null entry
            // returned at runtime therefore becomes a GraphQL field error instead of an empty
            // value. Clients query this field as overviewItemsDtoList.
            descriptor.Field(t => t.OverviewItemsDto)
                .Name("overviewItemsDtoList")
                .Description("A list of daily overview items.")
                .Type<NonNullType<ListType<NonNullType<OverviewItemDtoType>>>>();
        }
    }
}
