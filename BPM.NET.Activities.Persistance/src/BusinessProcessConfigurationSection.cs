using System.Configuration;

namespace BPM.NET.Activities.Persistance
{
    /// <summary>
    /// Application Configuration for SQL persistence. The members are defined as attributes
    /// and exposed as properties through this mechanism. The rest is left to framework.
    /// </summary>
    public class BusinessProcessConfigurationSection : ConfigurationSection
    {
        private static ConfigurationProperty s_propInstanceStoreConnectionString;
        

        // Declare the collection for the properties of the 
        // BusinessProcessConfigurationSection class.
        private static ConfigurationPropertyCollection s_properties;
        // Initialize the ConfigurationProperty objects and 
        // add them to the ConfigurationPropertyCollection. 
        static BusinessProcessConfigurationSection()
        {
            // Required with no default, so reading the section without this attribute throws a
            // configuration error.
            s_propInstanceStoreConnectionString = new ConfigurationProperty(
                "instanceStoreConnectionString", typeof(string), null,
                ConfigurationPropertyOptions.IsRequired);
           

            // Initialize the ConfigurationPropertyCollection. 
            s_properties = new ConfigurationPropertyCollection();
            // Properties returns this collection, so only properties added here are known to the
            // section.
            s_properties.Add(s_propInstanceStoreConnectionString);
          
        }

        // Expose the instance store connection string for user access.
        [ConfigurationProperty("instanceStoreConnectionString", IsRequired = true)]
        public string InstanceStoreConnectionString
        {
            get
            {
                // Reads through the static ConfigurationProperty, matching the one registered in
                // Properties.
                return (string)this[s_propInstanceStoreConnectionString];
            }
        }

      
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return s_properties;
            }
        }
    }
}
