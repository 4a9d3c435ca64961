// 任务实例常量的简称（TaskInstanceExtension 等按这些名字书写）/ short names of the TaskInstanceConst holders that
// the core writes without a using (TaskInstanceExtension: StateConst.X, InterruptMode.X, TaskTypeConst.X).
global using StateConst = WELBEZO.Data.Consts.Flow.TaskInstanceConst.State;
global using InterruptMode = WELBEZO.Data.Consts.Flow.TaskInstanceConst.InterruptMode;
global using TaskTypeConst = WELBEZO.Data.Consts.Flow.TaskInstanceConst.Type;
