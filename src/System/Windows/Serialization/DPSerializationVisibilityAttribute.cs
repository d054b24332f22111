/*
 * Tags a property with a DesignerSerializationVisibility value that states whether and how it is
 * serialized. The constructor accepts only values the enumeration defines, and Visibility hands
 * that value back unchanged. Four shared instances exist: Content, Hidden and Visible are each
 * built through the constructor, while Default is the very same object as Visible, so Default ==
 * Visible holds by reference. Static initializers run in textual order, which is why Default must
 * stay declared after Visible; placed above it, Default would be null.
 */
using System.ComponentModel;

namespace System.Windows.Serialization
{
    /// <summary>    
    /// Specifies if and how a dependency property should be serialized.    
    /// </summary>    
    /// <ExternalAPI/> 
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    sealed public class DPSerializationVisibilityAttribute : Attribute
    {
        /// <summary>
        /// Serialization Visibility constructor
        /// </summary>
        /// <param name="visibility">Visibility</param> 
        /// <ExternalAPI/> 
        public DPSerializationVisibilityAttribute(DesignerSerializationVisibility visibility)
        {
            // A cast such as (DesignerSerializationVisibility)7 compiles, so the value itself has
            // to be checked. Enum.IsDefined turns away any number without a named member.
            if (!Enum.IsDefined(typeof(DesignerSerializationVisibility), visibility))
            {
                // The exception carries the parameter name, the raw integer and the enum type, so
                // a bad 7 is reported as 7.
                throw new InvalidEnumArgumentException("visibility", (int)visibility, typeof(DesignerSerializationVisibility));
            }

            _visibility = visibility;
        }

        /// <summary>
        /// Visibility of the property for serialization.
        /// </summary>
        /// <ExternalAPI/> 
        public DesignerSerializationVisibility Visibility
        {
            get { return _visibility; }
        }

        /// <summary>
        /// Predefined serialization form to tag a dependency property as content (child) property of the type.
        /// </summary>
        /// <ExternalAPI/>
        public static readonly DPSerializationVisibilityAttribute Content = new DPSerializationVisibilityAttribute(DesignerSerializationVisibility.Content);

        /// <summary>
        /// Predefined serialization form to hide a dependency property from serialization.
        /// </summary>
        /// <ExternalAPI/> 
        public static readonly DPSerializationVisibilityAttribute Hidden = new DPSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden);

        /// <summary>
        /// Predefined serialization form to show a dependency property as regular property (DesignerSerializationVisibility.Visible).
        /// </summary>
        /// <ExternalAPI/> 
        public static readonly DPSerializationVisibilityAttribute Visible = new DPSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible);

        /// <summary>
        /// Equivalent of default serialization visibility form (Visible).
        /// </summary>
        /// <ExternalAPI/> 
        public static readonly DPSerializationVisibilityAttribute Default = Visible;
        
        /// <summary>
        /// Set once by the constructor and only read after that.
        /// </summary>
        private DesignerSerializationVisibility _visibility;
    } 
}
