// Stand-in for the host framework's modeling objects (Syrofen.Domain.ModelingObjects): the
// scenarios a calculation runs for, by id.
namespace Syrofen.Domain.ModelingObjects
{
    public interface IModelingElement
    {
        int Id { get; }
    }

    public class ModelingElementCollection
    {
        private readonly int[] m_ids;

        public ModelingElementCollection(params int[] ids)
        {
            m_ids = ids;
        }

        public int Count
        {
            get { return m_ids.Length; }
        }

        public IModelingElement this[int index]
        {
            get { return new ModelingElement(m_ids[index]); }
        }

        private sealed class ModelingElement : IModelingElement
        {
            public ModelingElement(int id)
            {
                Id = id;
            }

            public int Id { get; private set; }
        }
    }
}
