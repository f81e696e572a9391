-- Task table read by OptimizedSqlTaskRepository; columns in the order its SELECTs and ReadHumanTask use.
CREATE TABLE [System.Activities.DurableInstancing].[BPMTaskTable] (
    [InstanceId] uniqueidentifier NOT NULL,
    [SurrogateInstanceId] bigint NULL,
    [TaskId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ActivityId] nvarchar(450) NOT NULL,
    [TaskName] nvarchar(450) NOT NULL,
    [AssignedGroup] nvarchar(450) NOT NULL,
    [AssignedUser] nvarchar(450) NOT NULL,
    [Content] ntext NOT NULL,
    [CreatedDate] datetime NOT NULL,
    [DueDate] datetime NULL,
    [ModifiedBy] nvarchar(450) NULL,
    [ModifiedDate] datetime NULL
)
