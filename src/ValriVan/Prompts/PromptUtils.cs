using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValriVan.Prompts
{
    /// <summary>
    /// Utility class for parsing AI-generated component graph JSON into structured data.
    /// </summary>
    public static class PromptUtils
    {
        /// <summary>
        /// Converts a JSON string into a structured object containing additions and connections.
        /// </summary>
        /// <param name="jsonResponse">The JSON string representing components and connections.</param>
        /// <returns>An instance of PromptData with parsed components and connections.</returns>
        public static PromptData ParsePromptResponse(string jsonResponse)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jsonResponse))
                    throw new Exception("Empty JSON response.");

                // Deserialize the JSON response into PromptData
                return JsonConvert.DeserializeObject<PromptData>(jsonResponse);
            }
            catch (JsonException ex)
            {
                throw new Exception("JSON parsing error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Represents the AI-generated component graph JSON structure in C#.
    /// </summary>
    public struct PromptData
    {
        [JsonProperty("components")]
        public List<Addition> Additions { get; set; } // List of task additions

        public List<ConnectionPairing> Connections { get; set; }
    }

    /// <summary>
    /// Represents the settings and input/output parameters for a task addition.
    /// </summary>
    public struct Addition
    {
        [JsonProperty("Name")]
        public string Name { get; set; } // Name of the task addition
        [JsonProperty("Id")]
        public int Id { get; set; } // Id of the addition
        [JsonProperty("Value")]
        public string Value { get; set; } // Value associated with the addition
        [JsonProperty("Category")]
        public string Category { get; set; } // Category of the addition
        [JsonProperty("SubCategory")]
        public string SubCategory { get; set; } // SubCategory of the addition
        [JsonProperty("ObjectType")]
        public string ObjectType { get; set; } // Type of the addition (e.g., Panel, Component)
        [JsonProperty("Guid")]
        public string Guid { get; set; } // Unique identifier for the addition
        [JsonProperty("inputSettings")]
        public List<ParameterDataSettings> InputSettings { get; set; } // List of input settings
        [JsonProperty("outputSettings")]
        public List<ParameterDataSettings> OutputSettings { get; set; } // List of output settings
        public Dictionary<string, object> ComponentState { get; set; } // Component state
        public string Method { get; set; }
    }

    /// <summary>
    /// Custom settings that derived AI must provide for those parameters.
    /// </summary>
    public class ParameterDataSettings
    {
        [JsonProperty("parameterName")]
        public string parameterName { get; set; }
        [JsonProperty("dataMapping")]
        public string dataMapping { get; set; }
        [JsonProperty("isReparameterized")]
        public bool isReparameterized { get; set; }
        [JsonProperty("hasExpression")]
        public bool hasExpression { get; set; }
        [JsonProperty("expressionContent")]
        public string expressionContent { get; set; }
        [JsonProperty("persistentData", NullValueHandling = NullValueHandling.Ignore)]
        public PersistentDataInfo persistentData { get; set; }
        [JsonProperty("additionalSettings")]
        public Dictionary<string, object> additionalSettings { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Represents the metadata for persistent data.
    /// </summary>
    public class PersistentDataInfo
    {
        [JsonProperty("dataType")]
        public string dataType { get; set; }
        [JsonProperty("value")]
        public object value { get; set; }
    }

    /// <summary>
    /// Represents a connection between two components.
    /// </summary>
    public struct ConnectionPairing
    {
        public Connection From { get; set; }
        public Connection To { get; set; }
    }

    public struct Connection
    {
        public int Id { get; set; }
        [JsonProperty("output", NullValueHandling = NullValueHandling.Ignore)]
        public string ParameterName { get; set; } // Name of the output parameter
        [JsonProperty("input", NullValueHandling = NullValueHandling.Ignore)]
        public string InputParameterName { get; set; } // Name of the input parameter
    }
}
