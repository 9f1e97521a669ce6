/*
 * Pairs two criteria as an or-expression, forwarding both operands to LogicalExpression and
 * supplying "or" as its operator text.
 */
namespace LanriDor.SFSDataAdapters.Filter
{
    internal class OrExpression : LogicalExpression
    {
        public OrExpression(AbstractCriterion left, AbstractCriterion right) : base(left, right) { }

        protected override string Operator
        {
            get
            {
                return "or";
            }
        }
    }
}
