/*
 * Optional filter input for layer queries, exposed as LayerExtraParametersInput, with a nullable
 * list of layer type names. When a client omits the list, LayerTypes stays null.
 */
using System.Collections.Generic;
using HotChocolate.Types;

public class LayerExtraParametersInput
{
    public List<string>? LayerTypes { get; set; }
}

public class LayerExtraParametersInputType : InputObjectType<LayerExtraParametersInput>
{
    protected override void Configure(IInputObjectTypeDescriptor<LayerExtraParametersInput> descriptor)
    {
        descriptor.Name("LayerExtraParametersInput");
        descriptor.Description("Extra filter options for querying layers.");
        descriptor.Field(f => f.LayerTypes)
           .Description("Filter by specific layer types.")
           .Type<ListType<StringType>>();
    }
}
