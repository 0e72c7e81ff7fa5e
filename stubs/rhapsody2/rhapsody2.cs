// Stand-in for the declarations of Rhapsody's automation type library (rhapsody2), which the
// extension references as it would reference the tool's interop assembly. Only the interfaces and
// members the extension calls are declared. As in an imported type library, each RPxxx interface
// stands for the coclass and converts to its IRPxxx interface. Collections are 1-based.
// IRPApplication itself is declared in the extension (rhapsody2/IRPApplication.cs).
using System;
using System.Collections;

namespace rhapsody2
{
    public interface IRPCollection : IEnumerable
    {
        int Count { get; }
        /// <summary>The items, in an array whose lower bound is 1.</summary>
        Array Items { get; }
        object this[int index] { get; }
        void setSize(int size);
        void setString(int index, ref string val);
        void empty();
    }
    public interface RPCollection : IRPCollection { }

    public interface IRPModelElement
    {
        string name { get; set; }
        string GUID { get; }
        RPModelElement owner { get; }
        RPProject project { get; }
        RPCollection stereotypes { get; }
        RPTag getTag(string name);
        string getPropertyValue(string key);
        void setPropertyValue(string key, string value);
        void locateInBrowser();
        RPModelElement addNewAggr(string metaType, string name);
        RPStereotype addStereotype(string name, string metaType);
        RPUnit getSaveUnit();
    }
    public interface RPModelElement : IRPModelElement { }

    public interface IRPStereotype : IRPModelElement { }
    public interface RPStereotype : IRPStereotype { }

    public interface IRPTag : IRPModelElement
    {
        string value { get; set; }
    }
    public interface RPTag : IRPTag { }

    public interface IRPUnit : IRPModelElement
    {
        string getLanguage();
    }
    public interface RPUnit : IRPUnit { }

    public interface IRPConfiguration : IRPModelElement
    {
        RPComponent getItsComponent();
        void setDirectory(int modifier, string directory);
    }
    public interface RPConfiguration : IRPConfiguration { }

    public interface IRPComponent : IRPUnit
    {
        string buildType { get; }
        RPCollection configurations { get; }
        RPCollection scopeElements { get; }
        int scopeBySelectedElements { get; set; }
        RPConfiguration findConfiguration(string name);
        RPConfiguration addConfiguration(string name);
        void addScopeElement(RPModelElement element);
    }
    public interface RPComponent : IRPComponent { }

    public interface IRPPackage : IRPUnit
    {
        RPCollection nestedComponents { get; }
    }
    public interface RPPackage : IRPPackage { }

    public interface IRPProject : IRPPackage
    {
        string currentDirectory { get; }
        string filename { get; }
        RPConfiguration activeConfiguration { get; set; }
        RPComponent activeComponent { get; set; }
        RPCollection components { get; }
        RPCollection packages { get; }
        RPComponent findComponent(string name);
        RPComponent addComponent(string name);
        RPModelElement findElementByGUID(string guid);
        RPModelElement findNestedElement(string name, string metaType);
        RPPackage addPackage(string name);
        void becomeActiveProject();
        void save();
    }
    public interface RPProject : IRPProject { }

    /// <summary>A text message from Rhapsody to the IDE.</summary>
    public delegate void OnIDETextMessageHandler(string messageData);
    /// <summary>A notification from Rhapsody to the IDE; its arguments are 1-based.</summary>
    public delegate void OnNotifyMessageHandler(string messageType, RPCollection pMessageInitialization, out RPCollection pMessageResult);

    public interface IRPExternalIDERegistry
    {
        void SendIDETextMessage(ref string messageData);
    }
    /// <summary>The registry's events are where Rhapsody calls the IDE back.</summary>
    public interface RPExternalIDERegistry : IRPExternalIDERegistry
    {
        event OnIDETextMessageHandler OnIDETextMessage;
        event OnNotifyMessageHandler OnNotifyMessage;
    }
}
