/*
 * Holds one node of a parsed search expression tree: a leaf carries a field name, a comparison
 * operator and a value, while an inner node carries left and right children joined by a logical
 * operator. IterateDecriptor walks the tree it is given recursively and builds NHibernate
 * junctions, turning each leaf into a criterion through SearchStringParserPrev.BuildICriterion.
 */
using NHibernate.Criterion;
using System;

namespace Catalog.API.Utilities
{
    public class ExpressionDescriptor
    {
        public string FieldName { get; set; }
        public string ComparisonOperator { get; set; }
        public object FieldValue { get; set; }

        public ExpressionDescriptor LeftExpression { get; set; }
        public string LogicalOperator { get; set; }
        public ExpressionDescriptor RightExpression { get; set; }

        public bool IsEmpty => string.IsNullOrEmpty(FieldName) && LeftExpression == null && RightExpression == null;

        public Junction IterateDecriptor(ExpressionDescriptor desc)
        {
            // 1. two descriptors (left, right) and operator is '!='  
            if (desc.ComparisonOperator == "!=" && desc.LeftExpression != null && desc.RightExpression != null)
            {
                // A '!=' on a node with both children negates the conjunction of the two, whatever
                // its logical operator is.
                return Restrictions.Conjunction()
                    .Add(Restrictions.Not(Restrictions.And(IterateDecriptor(desc.LeftExpression), IterateDecriptor(desc.RightExpression))));
            }

            // 2. only first descriptor (left) and operator is '!='  
            if (desc.ComparisonOperator == "!=" && desc.LeftExpression != null && desc.RightExpression == null)
            {
                return Restrictions.Conjunction().Add(Restrictions.Not(IterateDecriptor(desc.LeftExpression)));
            }

            // 3. without operator (just field name, condition, value). null operator meensit's last leaf in tree
            if (string.IsNullOrEmpty(desc.LogicalOperator))
            {
                // Any node with no logical operator is built from its own field, operator and
                // value, even if it has children.
                return Restrictions.Conjunction().Add(SearchStringParserPrev.BuildICriterion(desc.FieldName, desc.ComparisonOperator, desc.FieldValue));
            }

            // 4. with operator. iterqte to next descriptor (right, left)
            Junction condition = (desc.LogicalOperator.ToUpper() == "AND") ? Restrictions.Conjunction() : Restrictions.Disjunction();

            // A missing child is skipped, so the junction may hold one child or none. Any logical
            // operator other than AND, in any case, gives a disjunction.
            if (desc.LeftExpression != null)
            {
                condition.Add(IterateDecriptor(desc.LeftExpression));
            }

            if (desc.RightExpression != null)
            {
                condition.Add(IterateDecriptor(desc.RightExpression));
            }

            return condition;
        }
    }
}
