/*
 * Holds an NHibernate configuration and a session factory, both set only by the constructor and
 * read-only to callers.
 */
using NHibernate;
using NHibernate.Cfg;

namespace Catalog.Repository
{
    public class SessionProvider
    {
        public SessionProvider(Configuration config, ISessionFactory sessionFactory) 
        {
            NhibernateConfig = config;
            SessionFactory = sessionFactory;
        }

        public ISessionFactory SessionFactory { get; private set; }

        public Configuration NhibernateConfig { get; private set; }
    }
}
