using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Department contract; read methods take the calling user and most also a unit, so results are
    /// scoped by who asks and for which unit.
    /// </summary>
    public interface IDepartmentService
    {
        Task<IEnumerable<DepartmentDTO>> GetAllDepartments(UserDTO currentUser, int unitId);
        /// <summary>
        /// A null departmentId is allowed here and in GetUsersNotInDepartment; what null selects is
        /// left to the implementation.
        /// </summary>
        Task<IEnumerable<DepartmentUserDTO>> GetAllDepartmentUsers(UserDTO currentUser, int? departmentId);
        Task<IEnumerable<DepartmentUserDTO>> GetUsersNotInDepartment(UserDTO currentUser, int? departmentId);
        Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForParentSelectbox(UserDTO currentUser);
        Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForUsers(UserDTO currentUser, int unitId);
        Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForHierarchy(UserDTO currentUser, int unitId);
        /// <summary>
        /// Adds many users to one department in one call and reports the outcome in the returned
        /// response rather than by throwing.
        /// </summary>
        Task<ResponseDetailDTO> AddUsersToDepartment(int departmentId, List<int> userIds, UserDTO currentUser);
        /// <summary>
        /// Gets a department by ID.
        /// </summary>
        /// <param name="id">The department ID.</param>
        Task<DepartmentDTO> GetDepartmentById(int id);
        /// <summary>
        /// Adds a new department.
        /// </summary>
        /// <param name="departmentDto">The department DTO.</param>
        Task<ResponseDetailDTO> AddDepartment(UserDTO currentUser, DepartmentDTO departmentDto, int unitId);
        /// <summary>
        /// Edits an existing department.
        /// </summary>
        /// <param name="id">The department ID.</param>
        /// <param name="departmentDto">The department DTO with updated values.</param>
        Task<ResponseDetailDTO> EditDepartment(int id, DepartmentDTO departmentDto);
        /// <summary>
        /// Deletes a department.
        /// </summary>
        /// <param name="id">The department ID.</param>
        Task<ResponseDetailDTO> DeleteDepartment(int id);
        /// <summary>
        /// Removes the listed users' links to one department on behalf of the current user.
        /// </summary>
        public Task<ResponseDetailDTO> DeleteDepartmentUsers(int departmentId, List<int> userIds, UserDTO currentUser);
        /// <summary>
        /// Bulk insert of departments with no user or unit argument, so scoping must come from the
        /// DTOs themselves.
        /// </summary>
        Task<ResponseDetailDTO> AddDepartments(List<DepartmentDTO> departmentsDto);
        /// <summary>
        /// Gets the users of a Department and info about them.
        /// </summary>
        /// <param name="departmentId">The department ID</param>
        Task<IEnumerable<FullUserDTO>> GetAllUsersOfDepartment(int departmentId);
        /// <summary>
        /// Returns a single user, so at most one leader per department is exposed by this contract.
        /// </summary>
        Task<FullUserDTO> GetDepartmentLeaderAsync(int departmentId);
        Task<FullUserDTO> GetADepartmentRepresentativeAsync(int departmentId);
        /// <summary>
        /// Lists departments the given user does not belong to, for picking ones to add with
        /// AddDepartmentsToUser.
        /// </summary>
        Task<IEnumerable<DepartmentDTO>> GetDepartmentsNotForUser(UserDTO currentUser, int userId);
        Task<ResponseDetailDTO> AddDepartmentsToUser(int userId, List<int> departmentIds);
        Task<ResponseDetailDTO> DeleteUserDepartments(List<int> departmentIds, int userId);
    }
}
