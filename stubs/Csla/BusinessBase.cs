// Stand-in for CSLA .NET's BusinessBase (not project code): the object state (new, dirty, deleted,
// child) that the business classes change, Save() routed to their DataPortal_ methods, and the
// managed properties that hold child lists, whose changes make their owner dirty.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Csla
{
    public class PropertyInfo<P>
    {
        public PropertyInfo(string name) { Name = name; }
        public string Name { get; }
    }

    namespace Core
    {
        [Serializable]
        public class FieldDataManager
        {
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public bool FieldExists<P>(PropertyInfo<P> property) => Values.ContainsKey(property.Name);
        }

        public interface ITrackStatus
        {
            bool IsDirty { get; }
        }
    }

    internal interface IDataPortalTarget
    {
        void Create();
        void Fetch(object criteria);
    }

    [Serializable]
    public abstract class BusinessBase<T> : INotifyPropertyChanged, IDataPortalTarget, Core.ITrackStatus where T : BusinessBase<T>
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected Core.FieldDataManager FieldManager { get; } = new Core.FieldDataManager();

        private bool isSelfDirty = true;

        public bool IsNew { get; private set; } = true;
        public bool IsDirty => isSelfDirty || FieldManager.Values.Values.OfType<Core.ITrackStatus>().Any(child => child.IsDirty);
        public bool IsDeleted { get; private set; }
        public bool IsChild { get; private set; }

        protected void MarkOld() { IsNew = false; isSelfDirty = false; }
        protected void MarkNew() { IsNew = true; IsDeleted = false; MarkDirty(); }
        protected void MarkAsChild() { IsChild = true; }
        protected void MarkDirty() { isSelfDirty = true; }

        protected void PropertyHasChanged(string propertyName)
        {
            MarkDirty();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Delete()
        {
            IsDeleted = true;
            MarkDirty();
        }

        /// <summary>
        /// Inserts a new object, updates an old dirty one and deletes a deleted one (which is new
        /// afterwards); a clean old object is left alone.
        /// </summary>
        public T Save()
        {
            // CSLA throws when Save is called on a child object and returns the copy its data
            // portal hands back; this stub saves a child like any other object and returns this
            // same instance.
            if (IsDeleted)
            {
                if (!IsNew) DataPortal_DeleteSelf();
                MarkNew();
            }
            else if (IsNew) DataPortal_Insert();
            else if (IsDirty) DataPortal_Update();
            return (T)this;
        }

        protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> property) => property;
        protected void LoadProperty<P>(PropertyInfo<P> property, P value) => FieldManager.Values[property.Name] = value;
        /// <summary>
        /// A field that was never loaded throws KeyNotFoundException here, while CSLA returns the
        /// property's default.
        /// </summary>
        protected P GetProperty<P>(PropertyInfo<P> property) => (P)FieldManager.Values[property.Name];

        protected virtual void DataPortal_Create() { }
        protected virtual void DataPortal_Fetch(object criteria) => throw new NotSupportedException("DataPortal_Fetch");
        protected virtual void DataPortal_Insert() => throw new NotSupportedException("DataPortal_Insert");
        protected virtual void DataPortal_Update() => throw new NotSupportedException("DataPortal_Update");
        protected virtual void DataPortal_DeleteSelf() => throw new NotSupportedException("DataPortal_DeleteSelf");
        protected virtual void DataPortal_Delete(object criteria) => throw new NotSupportedException("DataPortal_Delete");

        void IDataPortalTarget.Create()
        {
            DataPortal_Create();
            MarkNew();
        }

        void IDataPortalTarget.Fetch(object criteria)
        {
            MarkOld();
            DataPortal_Fetch(criteria);
        }
    }

    [Serializable]
    public abstract class BusinessListBase<T, C> : BindingList<C>, IDataPortalTarget, Core.ITrackStatus where T : BusinessListBase<T, C>
    {
        public bool IsDirty => this.OfType<Core.ITrackStatus>().Any(item => item.IsDirty);

        public void AddRange(IEnumerable<C> items)
        {
            foreach (C item in items) Add(item);
        }

        protected virtual void DataPortal_Create() { }
        protected virtual void DataPortal_Fetch(object criteria) => throw new NotSupportedException("DataPortal_Fetch");

        void IDataPortalTarget.Create() => DataPortal_Create();
        void IDataPortalTarget.Fetch(object criteria) => DataPortal_Fetch(criteria);
    }

    public static class DataPortal
    {
        /// <summary>Builds T through its non-public constructor, then DataPortal_Create marks it new.</summary>
        public static T Create<T>(object criteria)
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            ((IDataPortalTarget)obj).Create();
            return obj;
        }

        /// <summary>Builds T, marks it old and hands the criteria to DataPortal_Fetch.</summary>
        public static T Fetch<T>(object criteria)
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            ((IDataPortalTarget)obj).Fetch(criteria);
            return obj;
        }
    }
}
