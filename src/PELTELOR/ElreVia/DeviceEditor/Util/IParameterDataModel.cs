using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorModbus.EditorPages;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Implementations also raise PropertyChanged so the editor can react to edits. The editor
    /// calls LoadData to fill the fields, SaveData to write them back, and CheckReload after a
    /// parameter change to decide whether LoadData must run again.
    /// </summary>
    public interface IParameterDataModel: System.ComponentModel.INotifyPropertyChanged
    {
        ///<summary>
        ///This function is called by the editor to load data into the editor interface.
        ///</summary>
        ///<param name="con">The connector from which the data is loaded from into the editor.</param>
        void LoadData(IConnector con);
        ///<summary>
        ///This function is called by the editor to save the data entered into the connector. 
        ///</summary>
        ///<param name="con">The connector to which the data has to be saved.</param>
        void SaveData(IConnector con);
        ///<summary>
        ///This function is called by the editor whenever the value of the dicader changes, 
        ///to verify if the fields / items have to be re-loaded again.
        ///</summary>
        ///<param name="sender">The sender of this event.</param>
        ///<param name="e">The ParameterChangedEventArgs corrsponding to the identifier and value.</param>
        ///<returns>True if the data has to be loaded into the editor again,otherwise false</returns>
        bool CheckReload(object sender, ParameterChangedEventArgs e);
    }
}
