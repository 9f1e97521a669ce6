/*
 * Pairs per-operation action results with the layers involved. Both lists must be set when the
 * object is created.
 */
using System.Collections.Generic;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerInputActionResultDto
{
    public required List<ActionResultDto> ActionResultDtoList { get; set; }
    public required List<LayerDto> LayerDtoList { get; set; }
}
