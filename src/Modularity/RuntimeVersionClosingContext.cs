/*
 * Context object for the closing of a runtime version; it adds no members to RuntimeContextBase
 * beyond its constructor.
 */
using System;
using Microsoft.Extensions.Configuration;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Core.Common.Extensions;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.VersionScope;
namespace FendaVia.Em2s.Runtime.Modularity
{
    public class RuntimeVersionClosingContext : RuntimeContextBase
    {
        /// <summary>
        /// Internal constructor that passes the entity store and service provider unchanged to
        /// RuntimeContextBase.
        /// </summary>
        internal RuntimeVersionClosingContext(IEntityStore entityStore, System.IServiceProvider serviceProvider) :
            base(entityStore, serviceProvider)
        {
        }
    }
}
