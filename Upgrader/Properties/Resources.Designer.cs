namespace Upgrader.Properties
{
    /// <summary>
    /// Gives the ResourceManager of Properties/Resources.resx: device pictures and action icons by name.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Upgrader.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }
    }
}
