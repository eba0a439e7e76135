/*
 * Links a variable id to a user type and a database name.
 */
namespace Communications.Options
{
    public class ComsVariables
    {
        public int VariableID { get; set; }
        public int UserTypeID { get; set; }
        public string? DbName { get; set; } = null;
    }
}
