/*
 * Identifies a category to move, with an optional new parent and optional neighbouring order IDs.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MoveCategoryInputDto
{
    public long Id { get; set; }
    public long? ParentId { get; set; }
    public long? BeforeOrderId { get; set; }
    public long? AfterOrderId { get; set; }
}
