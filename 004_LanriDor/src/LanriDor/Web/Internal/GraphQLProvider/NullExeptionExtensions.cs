/*
 * Provides null guards that turn a missing value into a GraphQL error with the code BadRequest,
 * for plain values and for awaited tasks.
 */
using System.Net;

namespace LanriDor.Web.Internal.GraphQLProvider
{
    /// <summary>
    /// Null check extensions
    /// </summary>
    public static class NullExeptionExtensions
    {
        /// <summary>
        /// Only null triggers the error; an empty string or collection is returned unchanged.
        /// Without a message the text is built from the type name, e.g. a null User gives "User is
        /// null".
        /// </summary>
        public static T ThrowIfNullOrEmpty<T>(this T model, string errorMsg = null) where T : class
        {
            if (model != null)
            {
                return model;
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                string modelName = typeof(T).Name;
                throw new GraphQLException(ErrorBuilder.New()
                    .SetMessage($"{modelName} is null")
                    .SetCode(HttpStatusCode.BadRequest.ToString())
                    .Build());
            }
            else
            {
                throw new GraphQLException(ErrorBuilder.New().SetMessage(errorMsg).SetCode(HttpStatusCode.BadRequest.ToString())
               .Build());
            }
        }

        public static async Task<T> ThrowIfNullOrEmptyAsync<T>(this Task<T> task, string errorMsg = null) where T : class
        {
            // The task is awaited first, so an exception from the task itself propagates as is and
            // only a null result becomes the GraphQL error.
            var result = await task;
            
            if (result != null) { return result; }

            if (string.IsNullOrEmpty(errorMsg))
            {
                string modelName = typeof(T).Name;
                throw new GraphQLException(ErrorBuilder.New()
                    .SetMessage($"{modelName} is null")
                    .SetCode(HttpStatusCode.BadRequest.ToString())
                    .Build());
            }
            else
            {
                throw new GraphQLException(ErrorBuilder.New().SetMessage(errorMsg).SetCode(HttpStatusCode.BadRequest.ToString())
               .Build());
            }
        }

    }
}
