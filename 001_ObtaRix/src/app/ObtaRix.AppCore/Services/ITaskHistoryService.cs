using ObtaRix.AppCore.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObtaRix.AppCore.Services;

public interface ITaskHistoryService
{
    Task<TaskHistory> SaveTaskAsync(string userPrompt, TaskPlan plan, TaskResult? result);
    Task<IReadOnlyList<TaskHistory>> GetAllTasksAsync();
    Task<TaskHistory?> GetTaskAsync(string taskId);
    void StartTask(string taskId, string userPrompt, TaskPlan plan);
    void UpdateTaskResult(string taskId, TaskResult result);
}
