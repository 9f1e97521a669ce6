/*
 * HotChocolate subscription type with two fields, each returning unchanged the event message it
 * receives, one typed ActionResultDto and one DataSourceActionResultDto.
 */
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace GraphQLDemoApi.Schema.Subscriptions
{
    public class Subscription
    {
        [Subscribe]
        public ActionResultDto ActionResultDto([EventMessage] ActionResultDto res)
        {
            return res;
        }
        [Subscribe]
        public DataSourceActionResultDto DataSourceDto([EventMessage] DataSourceActionResultDto res)
        {
            return res;
        }
    }
}
