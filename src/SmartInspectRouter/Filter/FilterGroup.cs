/*
 * Shared base for composite filters. It owns a list of child filters that Add and Remove maintain.
 * Subclasses read that list through the protected Filters property when they decide Accepts.
 */
using System.Collections.Generic;

namespace Gurock.SmartInspect.Router
{
    public abstract class FilterGroup : IFilter
    {
        #region Fields

        private IList<IFilter> m_Filters;

        #endregion

        #region Constructors

        public FilterGroup()
        {
            m_Filters = new List<IFilter>();
        }

        #endregion

        #region Properties

        protected IList<IFilter> Filters
        {
            get
            {
                return m_Filters;
            }
        }

        #endregion

        #region Methods

        public void Add(IFilter filter)
        {
            // Null children are ignored rather than stored, so subclasses can call Accepts on
            // every entry without a null check. The same filter can be added more than once.
            if (filter != null)
            {
                m_Filters.Add(filter);
            }
        }

        public void Remove(IFilter filter)
        {
            if (filter != null)
            {
                m_Filters.Remove(filter);
            }
        }

        public abstract bool Accepts(IClient client);

        #endregion
    }
}
