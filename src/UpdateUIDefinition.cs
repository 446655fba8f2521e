using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Customization procedure to inject the development team's UIDefinitions export files into the database.
    /// </summary>
    public class UpdateUIDefinition : Lorlenia.Tng.Core.Procedure
    {
        #region Constants
        /// <summary>
        /// Full Class name for Lorlenia.Tng.Agent.Smart.Common object instantiate reference
        /// </summary>
        private const string FULL_CLASS_NAME_SMART_COMMON = "Lorlenia.Tng.Agent.{0}, Lorlenia.Tng.Agent.Smart.Common";      
        /// <summary>
        /// Full Class name for Lorlenia.Tng.Agent object instantiate reference
        /// </summary>
        private const string FULL_CLASS_NAME_AGENT = "Lorlenia.Tng.Agent.{0}, Lorlenia.Tng.Agent";        
        #endregion Constants
        #region Methods
        /// <summary>
        /// Reads in a file and applies the instructions.
        /// </summary>
        protected override void Invoke()
        {
            // The File input has to be a FileInfo. The cast fails if it is anything else.
            FileInfo file = (FileInfo)((IDictionary<string, object>)base.InputParameters)["File"];

            // Open the XML data file
            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            // Fragment conformance lets the file hold comments and several top-level elements
            // without a single root element.
            xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
            using XmlReader reader = XmlReader.Create(file.FullName, xmlReaderSettings);

            // Reads the definition from the xml file.
            string definitionName = this.ReadXmlComment(reader);

            this.ReadInstruction(reader, definitionName);
        }

        /// <summary>
        /// No output parameters are returned.
        /// </summary>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        /// <summary>
        /// Reads the xml file until either the instruction specified is applied or the end of file is reached.
        /// </summary>
        /// <param name="reader"></param>
        private void ReadInstruction(XmlReader reader, string definitionName)
        {
            // Reads the instruction from the xml file.
            string instruction = this.ReadXmlComment(reader);

            // If there is more instructions store it, else leave as null
            if (instruction != null)
            {
                // Each instruction is a comment. It is either UpdateDefinition or a Class.Method
                // call on an agent type.
                if (instruction == "UpdateDefinition")
                {
                    this.UpdateDefinition(reader, definitionName);
                }
                else if (instruction.Contains("."))
                {
                    // The split is on the first dot, so "Layer.Add" gives the class "Layer" and
                    // the method "Add". Any further dots stay part of the method name.
                    string classname = instruction.Substring(0, instruction.IndexOf("."));
                    string methodname = instruction.Substring(instruction.IndexOf(".") + 1);

                    // The Smart.Common assembly is tried first, and the Agent assembly is used
                    // only if the type is not found there.
                    Type type = Type.GetType(string.Format(FULL_CLASS_NAME_SMART_COMMON, classname));
                    if (object.Equals(type, null))
                    {
                        // type could not be found in Lorlenia.TNG.common.smart.dll then check Lorlenia.TNG.agent.dll
                        type = Type.GetType(string.Format(FULL_CLASS_NAME_AGENT, classname));
                    }
                    if (object.Equals(type, null))
                    {
                        throw new TngException(string.Format("Cannot find {0} method on class {1}", methodname, classname));
                    }

                    // An instance is created even though only static methods are ever called, so
                    // the type needs a public parameterless constructor.
                    object instance = Activator.CreateInstance(type);
                    MethodInfo method = instance.GetType().GetMethod(methodname);

                    if (method.IsStatic)
                    {
                        // The method's own parameter list decides how many comments or XML blocks
                        // are read next from the file.
                        object[] parameters = this.ReadParameters(reader, definitionName, method);

                        // Invoke the UI or Layer reference method
                        method.Invoke(null, parameters);
                    }
                    else
                    {
                        throw new TngException(string.Format("Cannot invoke {0} method on class {1} because it is not static", methodname, classname));
                    }
                }
                else
                {
                    throw new TngException(string.Format("Cannot apply instruction {0} because it is not valid", instruction));
                }

                // Recursive Loop calls
                this.ReadInstruction(reader, definitionName);
            }
        }

        /// <summary>
        /// Reads the parameters from the xml file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="method"></param>
        /// <param name="definitionName"></param>
        /// <returns></returns>
        private object[] ReadParameters(XmlReader reader, string definitionName, MethodInfo method)
        {
            // Get expected function parameters
            ParameterInfo[] parameterTypes = method.GetParameters();
            object[] methodParameters = new object[parameterTypes.Length];

            // Ignore first parameter and last parameter as they are always created and used within this procedure.
            int index = 0;
            foreach (ParameterInfo parameterType in parameterTypes)
            {
                // The parameter names and types at fixed positions are checked: map comes first,
                // definitionName second and updateDefaultXml last.
                if (index == 0)
                {
                    if (parameterType.Name.ToLower() == "map"
                        && parameterType.ParameterType.FullName == "Lorlenia.Tng.Core.IEntityMap")
                    {
                        methodParameters[0] = Map;
                    }
                    else
                    {
                        throw new TngException("First argument not map");
                    }
                }
                else if (index == 1)
                {
                    if (parameterType.Name.ToLower() == "definitionname"
                        && parameterType.ParameterType.FullName == "System.String")
                    {
                        methodParameters[1] = definitionName;
                    }
                    else
                    {
                        throw new TngException("Second argument not definitionName");
                    }
                }
                else if (index == parameterTypes.Length - 1)
                {
                    if (parameterType.Name.ToLower() == "updatedefaultxml"
                        && parameterType.ParameterType.FullName == "System.Boolean")
                    {
                        bool updateDefaultXml = false;
                        // The default XML is updated only for definitions that are not Standard.
                        if(UIDefinitionStore.GetType(definitionName).ToLower() != "standard")
                        {
                            updateDefaultXml = true;
                        }
                        methodParameters[index] = updateDefaultXml;                          
                    }
                    else
                    {
                        throw new TngException("Last argument not updateDefaultXml");
                    }
                }
                else
                {
                    // Parameters in the middle of the list are read in order. Enums are read from
                    // a comment and parsed without regard to case.
                    if (parameterType.ParameterType.BaseType == typeof(System.Enum))
                    {
                        string enumvalue = this.ReadXmlComment(reader);
                        methodParameters[index] = Enum.Parse(parameterType.ParameterType, enumvalue, true);
                    }
                    else
                    {
                        // Only String and Boolean types are read here. A parameter of any other
                        // type is left null and uses up no input.
                        switch (parameterType.ParameterType.FullName)
                        {
                            case "System.String":
                                // A string parameter whose name ends in "xml" is read as the next
                                // element's outer XML, and any other string is read from the next
                                // comment.
                                if (parameterType.Name.ToLower().EndsWith("xml"))
                                {
                                    methodParameters[index] = this.ReadXmlBlock(reader);
                                }
                                else
                                {
                                    methodParameters[index] = this.ReadXmlComment(reader);
                                }
                                break;
                            case "System.Boolean":
                                string boolvalue = this.ReadXmlComment(reader);
                                methodParameters[index] = Convert.ToBoolean(boolvalue.ToLower());
                                break;
                        }
                    }
                }

                index++;
            }

            return methodParameters;
        }

        /// <summary>
        /// Reads xml comment from the file and skips over empty lines
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private string ReadXmlComment(XmlReader reader)
        {
            string comment = null;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Comment)
                {
                    comment = reader.Value;
                    // Moves past the comment so that the next read starts after it.
                    reader.Read();
                }

                // Nodes that are not comments, such as whitespace, are skipped until a comment is
                // found or the input ends, in which case null is returned.
                if (comment != null)
                {
                    break;
                }
            }

            return comment;
        }

        /// <summary>
        /// reads in the xml string until an element is found
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private string ReadXmlBlock(XmlReader reader)
        {
            string xml = null;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // ReadOuterXml leaves the reader on the node after the element.
                    xml = reader.ReadOuterXml();
                }

                if (xml != null)
                {
                    break;
                }
            }

            return xml;
        }

        /// <summary>
        /// create a u idefinition entity by importing data from xml file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="definitionName"></param>
        private void UpdateDefinition(XmlReader reader, string definitionName)
        {
            string definitionClass = this.ReadXmlComment(reader);
            // After the class comes a comment with the change cue: Create, Update or Delete,
            // without regard to case.
            UidChangeCue changeCue = (UidChangeCue)(Enum.Parse(typeof(UidChangeCue), this.ReadXmlComment(reader), true));
            string definitionXml = this.ReadXmlBlock(reader);
            EntityModel entity = null;

            // Create makes a new definition. Every other cue looks up the existing definition by
            // its name.
            if (changeCue == UidChangeCue.Create)
            {
                // Create xml
                entity = Map.CreateEntity(Guid.NewGuid(), "UIDefinition");
            }
            else
            {
                // Get Existing xml
                entity = Map.GetEntity(UIDefinitionStore.GetUid(definitionName));
            }
           
            if (changeCue == UidChangeCue.Create)
            {
                // Create UIDefinition & Alias
                entity.Properties["UIDefinition.Name"].Value = definitionName;
                entity.Properties["UIDefinition.Class"].Value = definitionClass;
                entity.Properties["UIDefinition.Xml"].Value = definitionXml;
                // On Create, the default XML starts out the same as the custom XML.
                entity.Properties["UIDefinition.Xml_Default"].Value = definitionXml;
                entity.Properties["UIDefinition.Type"].Value = "Custom";

                // Each new definition gets an Alias with the same text, linked to that definition.
                EntityModel alias = Map.CreateEntity(Guid.NewGuid(), "Alias");
                alias.Properties["Alias.Text"].Value = definitionName;
                alias.Properties["Alias.Text_Default"].Value = definitionName;
                alias.Links["Alias.UIDefinition"].Value = entity.Uid;
            }

            // Update replaces only the XML. The default copy and the class are left as they are.
            if (changeCue == UidChangeCue.Update)
            {
                // Amend Existing Custom xml
                entity.Properties["UIDefinition.Xml"].Value = definitionXml;
            }

            // Delete still reads the class and XML block so the reader stays in step with the
            // file, but it only uses the uid.
            if (changeCue == UidChangeCue.Delete)
            {
                this.Map.DeleteEntity(entity.Uid);
            }
        }
        #endregion Methods
    }
}
