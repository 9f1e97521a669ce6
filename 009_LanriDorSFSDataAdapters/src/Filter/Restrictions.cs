/*
 * Static factory for filter criteria, used to build expression trees that render themselves as
 * SQL, catalog queries or XPath. The comparison factories all create SimpleExpression objects that
 * differ only in the operator text. That text includes surrounding spaces so it can be placed
 * directly between column and value. True returns one shared instance, and SQL wraps raw text that
 * passes through unchanged.
 */
namespace LanriDor.SFSDataAdapters.Filter
{
    public class Restrictions
    {
        /// <summary>
        /// Shared because TrueExpression holds no state; LogicalExpression recognises it by type,
        /// not by reference.
        /// </summary>
        private static TrueExpression _trueExpression = new TrueExpression();

        public static AbstractCriterion And(AbstractCriterion left, AbstractCriterion right)
        {
            return new AndExpression(left, right);
        }

        public static AbstractCriterion Or(AbstractCriterion left, AbstractCriterion right)
        {
            return new OrExpression(left, right);
        }

        public static AbstractCriterion Not(AbstractCriterion operand)
        {
            return new NotExpression(operand);
        }

        public static AbstractCriterion Gt(string property, string value)
        {
            // The spaces are part of the operator, and SimpleExpression trims them only when
            // comparing operators.
            return new SimpleExpression(property, value, " > ");
        }

        public static AbstractCriterion Ge(string property, string value)
        {
            return new SimpleExpression(property, value, " >= ");
        }

        public static AbstractCriterion Eq(string property, string value)
        {
            return new SimpleExpression(property, value, " = ");
        }

        public static AbstractCriterion NotEq(string property, string value)
        {
            return new SimpleExpression(property, value, " <> ");
        }

        public static AbstractCriterion Lt(string property, string value)
        {
            return new SimpleExpression(property, value, " < ");
        }

        public static AbstractCriterion Le(string property, string value)
        {
            return new SimpleExpression(property, value, " <= ");
        }

        public static AbstractCriterion Like(string property, string value)
        {
            // The pattern keeps SQL wildcards; SimpleExpression rewrites % for the catalog form
            // and both % and _ for XPath.
            return new SimpleExpression(property, value, " like ");
        }

        public static AbstractCriterion Null(string property)
        {
            return new NullExpression(property);
        }

        public static AbstractCriterion NotNull(string property)
        {
            return new NotNullExpression(property);
        }

        public static AbstractCriterion Id(string value)
        {
            // The value may carry a layer prefix such as roads.42; IdExpression keeps only the
            // part after the last dot.
            return new IdExpression(value);
        }

        public static AbstractCriterion Between(string property, string lower, string upper)
        {
            return new BetweenExpression(property, lower, upper);
        }

        public static AbstractCriterion True()
        {
            // Each call returns the same object, so two results compare equal by reference.
            return _trueExpression;
        }

        public static AbstractCriterion BBox(string property, LayerBlock bbox)
        {
            return new BBoxExpression(property, bbox);
        }

        public static AbstractCriterion SQL(string value)
        {
            return new FreeExpression(value);
        }
    }
}
