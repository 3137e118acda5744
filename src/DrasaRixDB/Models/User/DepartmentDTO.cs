// In the entities' namespace: UserService.async.cs.cs sees only DrasaRixDB.Models.ContextGeneral
// and DrasaRixDB.Models.User.DTOs, DepartmentService only ContextGeneral and User.
namespace DrasaRixDB.Models.ContextGeneral;

public class DepartmentDTO
{
    public DepartmentDTO()
    {
    }

    public DepartmentDTO(AuthDepartment department)
    {
        Id = department.Id;
        UnitId = department.UnitId;
        Name = department.Name;
        Code = department.Code;
        EmailAddress = department.EmailAddress;
        ParentId = department.ParentId;
    }

    // The lookup holds the unit's departments by id; it supplies the parent's name.
    public DepartmentDTO(AuthDepartment department, Dictionary<int, AuthDepartment> departments)
        : this(department)
    {
        if (department.ParentId is int parentId && departments != null &&
            departments.TryGetValue(parentId, out var parent))
            ParentName = parent.Name;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }

    public string Code { get; set; }

    public string EmailAddress { get; set; }

    public int? ParentId { get; set; }

    public string ParentName { get; set; }

    public int? LeaderId { get; set; }

    public string LeaderName { get; set; }
}
