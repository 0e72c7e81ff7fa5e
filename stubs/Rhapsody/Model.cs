// Stand-in for Rhapsody's model: a project with packages, components, configurations, classes,
// properties and tags, read from and saved to a plain model file (ModelFile.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using rhapsody2;

namespace RhapsodyStandIn
{
    public abstract class Element : RPModelElement
    {
        internal Element Owner;
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
        internal readonly List<object> Tags = new List<object>();
        internal readonly List<object> Stereotypes = new List<object>();

        protected Element(string name, string guid)
        {
            this.name = name;
            GUID = guid ?? Guid.NewGuid().ToString();
        }

        /// <summary>The element kind, as findNestedElement and the model file name it.</summary>
        internal abstract string MetaType { get; }
        internal virtual IEnumerable<Element> Children => Tags.Cast<Element>();
        internal IEnumerable<Element> Descendants() => Children.SelectMany(x => new[] { x }.Concat(x.Descendants()));
        internal Project Project => this as Project ?? Owner?.Project;
        internal string FullName => Owner == null ? name : Owner.FullName + "." + name;
        internal void Print(string text) => Project?.App?.Print(text);

        internal T Add<T>(T child, List<object> list) where T : Element
        {
            child.Owner = this;
            list.Add(child);
            return child;
        }

        internal Tag SetTag(string tagName, string value)
        {
            var tag = (Tag)getTag(tagName) ?? Add(new Tag(tagName), Tags);
            tag.value = value;
            return tag;
        }

        public string name { get; set; }
        public string GUID { get; }
        public RPModelElement owner => Owner;
        public RPProject project => Project;
        public RPCollection stereotypes => new Collection(Stereotypes);

        public RPTag getTag(string tagName) => Tags.Cast<Tag>().FirstOrDefault(x => x.name == tagName);

        /// <summary>
        /// Looks the property up on the element, then on its owners, then in the factory
        /// defaults; an unknown property throws, as the tool does. A language prefix (CPP_, C_,
        /// C#_) names the same property.
        /// </summary>
        public string getPropertyValue(string key)
        {
            key = PropertyKey(key);
            for (Element element = this; element != null; element = element.Owner)
            {
                if (element.Properties.TryGetValue(key, out string value))
                    return value;
            }
            // Only the small fixed table in FactoryProperties stands in for the factory defaults,
            // so any other key that is set on neither the element nor its owners throws here,
            // while Rhapsody answers for every property of its full factory and site property set.
            return FactoryProperties.Get(key, Project?.Language) ?? throw new COMException($"The property '{key}' is not defined.");
        }

        public void setPropertyValue(string key, string value) => Properties[PropertyKey(key)] = value;

        internal static string PropertyKey(string key)
        {
            foreach (string prefix in new[] { "CPP_", "C_", "C#_" })
            {
                if (key.StartsWith(prefix))
                    return key.Substring(prefix.Length);
            }
            return key;
        }

        /// <summary>
        /// This stub only prints a line, while Rhapsody selects the element in its browser window.
        /// </summary>
        public void locateInBrowser() => Print($"shows {FullName} in the browser.");

        public RPModelElement addNewAggr(string metaType, string name)
        {
            // Only tags can be added here, and any other metaType throws, while Rhapsody's
            // addNewAggr creates many kinds of elements, such as classes, packages and attributes,
            // by their metaType.
            if (metaType != "Tag")
                throw new COMException($"Cannot add a {metaType} to {FullName}.");
            return SetTag(name, string.Empty);
        }

        public RPStereotype addStereotype(string name, string metaType) => Add(new Stereotype(name), Stereotypes);

        public RPUnit getSaveUnit()
        {
            for (Element element = this; element != null; element = element.Owner)
            {
                if (element is RPUnit unit)
                    return unit;
            }
            return null;
        }
    }

    /// <summary>Elements saved in units know the language of their project.</summary>
    public abstract class Unit : Element, RPUnit
    {
        protected Unit(string name, string guid) : base(name, guid) { }
        public string getLanguage() => Project?.Language;
    }

    public class Package : Unit, RPPackage
    {
        internal readonly List<object> Components = new List<object>();
        internal readonly List<object> Packages = new List<object>();
        internal readonly List<object> Classes = new List<object>();

        public Package(string name, string guid = null) : base(name, guid) { }
        internal override string MetaType => "Package";
        internal override IEnumerable<Element> Children => base.Children.Concat(Stereotypes.Cast<Element>())
            .Concat(Components.Cast<Element>()).Concat(Packages.Cast<Element>()).Concat(Classes.Cast<Element>());
        public RPCollection nestedComponents => new Collection(Components);
    }

    public class Project : Package, RPProject
    {
        internal Application App;
        internal string FilePath;
        internal string Language;
        internal string DmcaMode = "None";
        private RPComponent activeComponentValue;
        private RPConfiguration activeConfigurationValue;

        public Project(string name, string language, string guid = null) : base(name, guid)
        {
            Language = language;
        }

        internal override string MetaType => "Project";
        internal IEnumerable<Component> AllComponents => Descendants().OfType<Component>();
        internal Configuration ActiveConfiguration => (Configuration)activeConfigurationValue;

        public string currentDirectory => Path.GetDirectoryName(FilePath);
        public string filename => Path.GetFileName(FilePath);
        public RPCollection components => new Collection(Components);
        public RPCollection packages => new Collection(Packages);

        public RPComponent activeComponent
        {
            get => activeComponentValue;
            set
            {
                activeComponentValue = value;
                if (activeConfigurationValue?.getItsComponent() != value)
                    activeConfigurationValue = ((Component)value).Configurations.Cast<RPConfiguration>().FirstOrDefault();
                Print($"sets the active component of {name} to {((Component)value).FullName}.");
            }
        }

        public RPConfiguration activeConfiguration
        {
            get => activeConfigurationValue;
            set
            {
                activeConfigurationValue = value;
                activeComponentValue = value.getItsComponent();
                Print($"sets the active configuration of {name} to {((Configuration)value).FullName}.");
            }
        }

        public RPComponent findComponent(string name) => AllComponents.FirstOrDefault(x => x.name == name);

        /// <summary>A new component comes with one configuration, DefaultConfig.</summary>
        public RPComponent addComponent(string name)
        {
            var component = Add(new Component(name, "executable"), Components);
            component.addConfiguration("DefaultConfig");
            Print($"adds the component {component.FullName}.");
            return component;
        }

        public RPModelElement findElementByGUID(string guid) => new Element[] { this }.Concat(Descendants()).FirstOrDefault(x => x.GUID == guid);

        public RPModelElement findNestedElement(string name, string metaType) => Descendants().FirstOrDefault(x => x.name == name && x.MetaType == metaType);

        public RPPackage addPackage(string name) => Add(new Package(name), Packages);

        public void becomeActiveProject() => App.Activate(this);

        public void save()
        {
            // Writes the whole project in the line format of ModelFile.cs instead of Rhapsody's
            // own project and unit files.
            ModelFile.Save(this);
            Print($"saves {FilePath}.");
        }
    }

    public class Component : Unit, RPComponent
    {
        internal readonly List<object> Configurations = new List<object>();
        internal readonly List<object> ScopeElements = new List<object>();

        public Component(string name, string buildType, string guid = null) : base(name, guid)
        {
            this.buildType = buildType;
        }

        internal override string MetaType => "Component";
        internal override IEnumerable<Element> Children => base.Children.Concat(Configurations.Cast<Element>());

        public string buildType { get; }
        public RPCollection configurations => new Collection(Configurations);
        public RPCollection scopeElements => new Collection(ScopeElements);
        public int scopeBySelectedElements { get; set; }

        public RPConfiguration findConfiguration(string name) => Configurations.Cast<Configuration>().FirstOrDefault(x => x.name == name);

        public RPConfiguration addConfiguration(string name) => Add(new Configuration(name), Configurations);

        public void addScopeElement(RPModelElement element) => ScopeElements.Add(element);
    }

    public class Configuration : Element, RPConfiguration
    {
        /// <summary>Where code is generated; relative paths start at the model's folder.</summary>
        internal string Directory;
        internal readonly List<string> GeneratedFiles = new List<string>();
        /// <summary>The build settings Rhapsody sends to the IDE, by message field name.</summary>
        internal readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public Configuration(string name, string guid = null) : base(name, guid) { }

        internal override string MetaType => "Configuration";
        internal string TargetDirectory => Path.GetFullPath(Path.Combine(Project.currentDirectory, Directory ?? Path.Combine(Owner.name, name)));

        public RPComponent getItsComponent() => Owner as RPComponent;

        public void setDirectory(int modifier, string directory)
        {
            Directory = directory;
            Print($"sets the directory of {FullName} to {directory}.");
        }
    }

    /// <summary>A class of the model, with the source files it was generated into or read from.</summary>
    public class ModelClass : Element
    {
        internal readonly List<string> Files = new List<string>();
        public ModelClass(string name, string guid = null) : base(name, guid) { }
        internal override string MetaType => "Class";
    }

    public class Tag : Element, RPTag
    {
        public Tag(string name, string guid = null) : base(name, guid) { }
        internal override string MetaType => "Tag";
        public string value { get; set; } = string.Empty;
    }

    public class Stereotype : Element, RPStereotype
    {
        public Stereotype(string name, string guid = null) : base(name, guid) { }
        internal override string MetaType => "Stereotype";
    }

    /// <summary>
    /// The properties every model starts with. The entry point, CPU and IDE keys of a code
    /// generation environment (CG.&lt;environment&gt;.X) are the same for every environment.
    /// </summary>
    static class FactoryProperties
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>
        {
            ["VisualStudio.DefaultEnvironments.VisualStudio"] = "Microsoft",
            ["VisualStudio.DefaultEnvironments.CleanIDETagsWhileDisconnect"] = "",
            ["VisualStudio.DefaultEnvironments.OverridePropertiesWhileConnect"] = "",
            ["CG.Configuration.Environment"] = "Cygwin",
            ["CG.Configuration.MainGenerationScheme"] = "Full",
            ["CG.File.ImplementationHeader"] = "",
            ["CG.*.UpdateBuildSettingsInIDE"] = "False",
            ["CG.*.BuildInIDE"] = "False",
            ["CG.*.CPU"] = "x86",
            ["CG.*.EntryPoint"] = "main",
            ["CG.*.IDEVersion"] = "VC14",
            ["ReverseEngineering.Main.Files"] = "",
            ["ReverseEngineering.Main.SpecificationExtension"] = "h",
            ["ReverseEngineering.Parser.IncludePath"] = "",
            ["ReverseEngineering.Parser.Defined"] = "",
            ["ReverseEngineering.Parser.Undefined"] = "",
            ["ReverseEngineering.Update.CreateObjectModelDiagrams"] = "False",
            ["ReverseEngineering.ImplementationTrait.VisualizationUpdate"] = "False",
        };

        internal static string Get(string key, string language)
        {
            if (key == "ReverseEngineering.Main.ImplementationExtension")
                return language == "C" ? "c" : "cpp";
            string[] parts = key.Split('.');
            if (parts.Length == 3 && parts[0] == "CG" && parts[1] != "Configuration" && parts[1] != "File")
                key = "CG.*." + parts[2];
            return Values.TryGetValue(key, out string value) ? value : null;
        }
    }
}
