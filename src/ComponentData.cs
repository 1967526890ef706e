/*
 * Plain data holders for component descriptions: ComponentData carries an id, type strings,
 * category names and a parameter dictionary, while ComponentInfo adds a guid, a two-float position
 * and lists of input and output settings.
 */
using System;
using System.Collections.Generic;
using GH_IO.Serialization;

namespace ValriVan.Components
{
    public class ComponentData
    {
        public int Id { get; set; }
        public string Type { get; set; }

        public string ObjectType { get; set; }

        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Dictionary<string, object> Params { get; set; }
    }


    public class ComponentPosition
    {
        public float x { get; set; }
        public float y { get; set; }
    }

    public class ComponentInfo
    {
        public int id { get; set; }
        public string type { get; set; }

        public string objectType { get; set; }

        public string guid { get; set; }

        /// <summary>
        /// The @ prefix lets the keyword params serve as the property name, and the dictionary
        /// stays null until a caller assigns one.
        /// </summary>
        public Dictionary<string, object> @params { get; set; }
        public ComponentPosition position { get; set; }

        public List<Prompts.ParameterDataSettings> inputSettings { get; set; } = new List<Prompts.ParameterDataSettings>();
        public List<Prompts.ParameterDataSettings> outputSettings { get; set; } = new List<Prompts.ParameterDataSettings>();
    }

} // End ValriVan.Components namespace
