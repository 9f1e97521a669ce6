/*
 * Block type codes 0 to 8 for JPEG, uncompressed, PNG and TIFF blocks in RGB, RGBA or gray.
 * SMPT_BLOCK_TYPE_MAX equals int.MaxValue.
 */
namespace Catalog.Tools
{
    public enum SmptBlockType
    {
        SMPT_BLOCK_TYPE_JPG_RGB = 0,
        SMPT_BLOCK_TYPE_JPG_GRAY = 1,
        SMPT_BLOCK_TYPE_UNCOMP_RGB = 2,
        SMPT_BLOCK_TYPE_UNCOMP_RGBA = 3,
        SMPT_BLOCK_TYPE_UNCOMP_GRAY = 4,
        SMPT_BLOCK_TYPE_PNG_RGB = 5,
        SMPT_BLOCK_TYPE_PNG_RGBA = 6,
        SMPT_BLOCK_TYPE_PNG_GRAY_16 = 7,
        SMPT_BLOCK_TYPE_TIF = 8,
        SMPT_BLOCK_TYPE_MAX = 0x7FFFFFFF
    }
}
