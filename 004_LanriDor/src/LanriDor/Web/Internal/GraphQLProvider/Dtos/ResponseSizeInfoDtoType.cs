/*
 * Exposes ResponseSizeInfoDto under the GraphQL name responseSizeInfo, which is lower-case unlike
 * the other types here. It gives the current maximum response size with its allowed minimum and
 * maximum. Field types are inferred from the DTO's properties.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ResponseSizeInfoDtoType : ObjectType<ResponseSizeInfoDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ResponseSizeInfoDto> descriptor)
        {
            descriptor.Name("responseSizeInfo")
                .Description("Represents the maximum response size configuration and its range.");

            descriptor.Field(f => f.MaxResponseSize)
                .Description("The current maximum response size allowed for the server.");
            descriptor.Field(f => f.MaxResponseSizeMinVal)
                .Description("The minimum allowed value for the maximum response size.");
            descriptor.Field(f => f.MaxResponseSizeMaxVal)
                .Description("The maximum allowed value for the maximum response size.");
        }
    }
}
