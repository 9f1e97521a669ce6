namespace IxvaTo.Common
{
    public enum OperationTypeEnum
    {
        /// <summary>
        /// Groups operations into broad categories for auditing; numbering starts at 1.
        /// </summary>
        Admin = 1,
        AccessControl = 2,
        System = 3
    }
}
