using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents the GraphQL object type for <see cref="OverviewItemDto"/>.
    /// Defines how fields of <see cref="OverviewItemDto"/> are exposed in the GraphQL schema.
    /// </summary>
    public class OverviewItemDtoType : ObjectType<OverviewItemDto>
    {
        /// <summary>
        /// Configures the GraphQL schema for the <see cref="OverviewItemDto"/> type.
        /// This includes naming the type and describing its fields for API consumers.
        /// </summary>
        /// <param name="descriptor">
        /// The object type descriptor used to define GraphQL schema metadata.
        /// </param>
        protected override void Configure(IObjectTypeDescriptor<OverviewItemDto> descriptor)
        {
            // Define the GraphQL type name
            descriptor.Name("OverviewItem");

            // Add a description for the type in the GraphQL schema
            descriptor.Description("Represents a single day's overview item.");

            // Configure the 'Date' field
            descriptor.Field(t => t.Date)
                .Description("The date this data represents.");

            // Configure the 'NumOfSessionIds' field
            descriptor.Field(t => t.NumOfSessionIds)
                .Description("The number of unique sessions.");

            // Configure the 'DataStreamed' field
            descriptor.Field(t => t.DataStreamed)
                .Description("The total amount of data streamed on this day.");

            // Configure the 'DataUploaded' field
            descriptor.Field(t => t.DataUploaded)
                .Description("The total amount of data uploaded on this day.");
        }
    }
}
