// Stand-in for the HYSYS type library: the declarations HysysSimulator and HysysFactory call.
namespace Belnelia.HYSYS
{
    public enum FlowSheetObjStatusFlag_enum
    {
        FlowSheetObjStatus_ObjInError = 2,
        FlowSheetObjStatus_ObjImpacted = 8,
        FlowSheetObjStatus_Unsolvable = 16,
    }

    public interface SimulationCase
    {
        string FullName { get; }
        Solver Solver { get; }
        object Application { get; }
        int GetFlowsheetStatus(FlowSheetObjStatusFlag_enum statusFlag);
        void Close(bool saveChanges, object reserved);
        void SaveCopyAs(string path, bool reserved);
    }

    public interface Solver
    {
        bool CanSolve { get; set; }
        bool IsSolving { get; }
    }

    public interface BackDoor
    {
        BackDoorVariables BackDoorVariable { get; }
        BackDoorVariableEntry get_BackDoorVariable(string moniker);
    }

    public interface TextVariable
    {
        string Value { get; set; }
    }

    public class BackDoorVariables
    {
        private BackDoor Owner { get; }

        public BackDoorVariables(BackDoor owner)
        {
            Owner = owner;
        }

        public BackDoorVariableEntry this[string moniker] => Owner.get_BackDoorVariable(moniker);
    }

    public class BackDoorVariableEntry
    {
        public object Variable { get; }

        public BackDoorVariableEntry(object variable)
        {
            Variable = variable;
        }
    }
}
