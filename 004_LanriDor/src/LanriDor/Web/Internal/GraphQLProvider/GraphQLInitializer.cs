/*
 * Registers the GraphQL layer on the web application builder, so it must run before the builder is
 * built, since it only adds to builder.Services. It sets up the AutoMapper profile, the HTTP
 * context accessor and the per-area query, mutation and mapper classes as transient services, so
 * each resolution gets a new instance. It then configures the Hot Chocolate server with the
 * Queries, Mutations and Subscription root types, two DTO output types, an in-process subscription
 * transport, and request options for timeout and error detail.
 */
using AutoMapper;
using GraphQLDemoApi.Schema.Subscriptions;
using HotChocolate.AspNetCore;
using HotChocolate.AspNetCore.Subscriptions;
using HotChocolate.Subscriptions;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Helpers;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using System.Security.Claims;

namespace LanriDor.Web.Internal.GraphQLProvider
{
    public class GraphQLInitializer
    {
        internal static void Initialize(WebApplicationBuilder builder)
        {
            //Register Automapper profile
            builder.Services.AddAutoMapper(typeof(MappingProfile));

            builder.Services.AddHttpContextAccessor();

            // queries
            builder.Services.AddTransient<QueryLogic>();
            builder.Services.AddTransient<QueryLayer>();
            builder.Services.AddTransient<QueryDataSource>();
            builder.Services.AddTransient<QueryUser>();
            builder.Services.AddTransient<QuerySettings>();
            builder.Services.AddTransient<QueryGroup>();
            builder.Services.AddTransient<QuerySite>();
            builder.Services.AddTransient<QueryCategory>();
            builder.Services.AddTransient<QuerySearch>();
            builder.Services.AddTransient<QueryLayerAlias>();
            builder.Services.AddTransient<QueryAwaitingLayer>();
            builder.Services.AddTransient<QueryReport>();
            builder.Services.AddTransient<QueryOverview>();
            builder.Services.AddTransient<QueryHelp>();

            // mutations
            builder.Services.AddTransient<MutationLogic>();
            builder.Services.AddTransient<MutationLayer>();
            builder.Services.AddTransient<MutationDataSource>();
            builder.Services.AddTransient<MutationUser>();
            builder.Services.AddTransient<MutationGroup>();
            builder.Services.AddTransient<MutationCategory>();
            builder.Services.AddTransient<MutationSettings>();
            builder.Services.AddTransient<MutationSite>();
            builder.Services.AddTransient<MutationLayerAlias>();
            builder.Services.AddTransient<MutationAwaitingLayer>();
            builder.Services.AddTransient<MutationSystemOperation>();

            // services
            builder.Services.AddTransient<MapperServices>();

            // AddInMemorySubscriptions keeps subscription events inside this process, so
            // subscribers connected to other instances of the application do not receive them.
            builder.Services
                .AddGraphQLServer()
                // definition
                .AddQueryType<Queries>()
                .AddMutationType<Mutations>()
                .AddSubscriptionType<Subscription>()
                // output types
                .AddType<UserDtoType>()
                .AddType<AccessEntitiesDtoType>()
                .AddInMemorySubscriptions()
                .ModifyRequestOptions(opts =>
                {
                    // The setting is read in seconds with a default of 3600, so without
                    // configuration a request may run for up to an hour before it is cancelled.
                    int timeout  = builder.Configuration.GetValue<int>("GraphQL:ExecutionTimeoutSeconds", 3600);

                    opts.ExecutionTimeout = TimeSpan.FromSeconds(timeout);
                    // Exception details reach GraphQL clients only in the Development environment;
                    // in any other environment clients get the error without them.
                    opts.IncludeExceptionDetails = builder.Environment.IsDevelopment();
                });
        }   
    }
}
