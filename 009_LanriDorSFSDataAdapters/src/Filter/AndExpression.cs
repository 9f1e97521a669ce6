/*
 * Represents a logical criterion joining two criteria with the operator keyword "and".
 */
namespace LanriDor.SFSDataAdapters.Filter
{
    internal class AndExpression : LogicalExpression
    {
        /// <summary>
        /// Both operands pass unchanged to the base constructor, with no checks here.
        /// </summary>
        public AndExpression(AbstractCriterion left, AbstractCriterion right) : base(left, right)
        {
        }

        protected override string Operator
        {
            get{ return "and";}
        }
    }
}
