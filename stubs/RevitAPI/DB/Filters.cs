// Stand-in for Revit: FilteredElementCollector and the element filters the add-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : APIObject
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }
        public bool Inverted { get; }
        internal abstract bool Matches(Element element);
        public bool PassesFilter(Element element) => Matches(element) != Inverted;
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly long _category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { _category = (long)category; }
        internal override bool Matches(Element e) => (long)e.BuiltInCategoryId == _category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        {
            if (categories == null || categories.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The category list is empty.", "categories");
            _categories = categories.Select(c => (long)c).ToHashSet();
        }
        internal override bool Matches(Element e) => _categories.Contains((long)e.BuiltInCategoryId);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted)
        {
            if (type == null || !typeof(Element).IsAssignableFrom(type) || type == typeof(Element))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an Element subclass that can be filtered.", "type");
            _type = type;
        }
        internal override bool Matches(Element e) => _type.IsInstanceOfType(e);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        // The stand-in has no element types.
        internal override bool Matches(Element e) => false;
    }

    public class FilteredElementCollector : APIObject, IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _filters = new();

        public FilteredElementCollector(Document document)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        /// <summary>
        /// Because ElementIsElementTypeFilter matches nothing here, this lets every element
        /// through, whereas Revit drops ElementType objects such as wall and family types.
        /// </summary>
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add((filter ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("filter")).PassesFilter);
            return this;
        }

        /// <summary>A fresh list on every call, so a caller may keep or change it.</summary>
        private List<Element> Results()
        {
            if (_filters.Count == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector does not have a filter applied. Extraction or iteration of elements is not permitted without a filter.");
            return _doc.AllElements.Where(e => _filters.All(f => f(e))).ToList();
        }

        public IList<Element> ToElements() => Results();
        public ICollection<ElementId> ToElementIds() => Results().Select(e => e.Id).ToList();
        public int GetElementCount() => Results().Count;
        public IEnumerator<Element> GetEnumerator() => Results().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
