namespace Syranex.Core.Entities
{
    /// <summary>
    /// What the database stores: every stored object is found by its id.
    /// </summary>
    public abstract class ADbObject
    {
        public string id { get; set; }
    }
}
