/*
 * Runs drone modules as pluggable units: a host attaches each module with a shared context and
 * command registry, ticks the attached modules every frame, and detaches them. A module may
 * register commands only between Attach and Detach. It records each one it adds, so detaching or a
 * failed OnAttach unregisters all of them and clears the registry, which is also what IsAttached
 * reports. The host refuses duplicate ids and logs failures in a module's hooks instead of
 * throwing. After a module's first tick exception the host stops ticking it until it is detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core.Modules;

public abstract class DroneModule
{
    /// <summary>
    /// Only commands the registry accepted are kept here, so releasing never unregisters a command
    /// this module doesn't own.
    /// </summary>
    private readonly List<Commands.DroneCommand> registeredCommands = new();
    private Commands.DroneCommandRegistry? registry;

    /// <summary>
    /// Set on every Attach and left in place after detaching; before the first attach it holds
    /// null.
    /// </summary>
    protected IDroneContext Context { get; private set; } = null!;
    public bool IsAttached => registry != null;

    public abstract string Id { get; }

    protected virtual void OnAttach(IDroneContext context) { }
    protected virtual void OnDetach() { }
    protected virtual void OnTick(float deltaTime) { }

    protected bool RegisterCommand(Commands.DroneCommand command)
    {
        if (registry == null)
            throw new InvalidOperationException(
                $"Drone module '{Id}' can only register commands while attached.");
        if (!registry.Register(command))
            return false;
        registeredCommands.Add(command);
        return true;
    }

    protected bool UnregisterCommand(Commands.DroneCommand command)
    {
        // The command is dropped from the tracking list even while detached, but it is
        // unregistered only when a registry is present.
        registeredCommands.Remove(command);
        return registry != null && registry.Unregister(command);
    }

    internal void Attach(IDroneContext context, Commands.DroneCommandRegistry commands)
    {
        Context = context;
        registry = commands;
        try
        {
            // If OnAttach throws, whatever it registered so far is released and the registry
            // cleared, so the module reads as detached before the exception reaches the host.
            OnAttach(context);
        }
        catch
        {
            ReleaseCommands();
            throw;
        }
    }

    internal void Detach()
    {
        try
        {
            // The finally releases the commands even when OnDetach throws; the host then catches
            // and logs that exception.
            OnDetach();
        }
        finally
        {
            ReleaseCommands();
        }
    }

    internal void Tick(float deltaTime) => OnTick(deltaTime);

    private void ReleaseCommands()
    {
        if (registry != null)
            foreach (var command in registeredCommands)
                registry.Unregister(command);
        registeredCommands.Clear();
        registry = null;
    }
}

public sealed class DroneModuleHost
{
    private readonly IDroneContext context;
    private readonly Commands.DroneCommandRegistry commands;
    private readonly List<DroneModule> modules = new();
    private readonly HashSet<DroneModule> faultedModules = new();

    // Rebuilt on attach/detach rather than copied per tick: the snapshot keeps a
    // module from being ticked after detaching mid-loop, and skipping the copy
    // avoids a per-frame allocation.
    private DroneModule[]? tickSnapshot;

    public IReadOnlyList<DroneModule> Modules => modules;

    public DroneModuleHost(IDroneContext context, Commands.DroneCommandRegistry commands)
    {
        this.context = context;
        this.commands = commands;
    }

    public bool Attach(DroneModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        if (module.IsAttached)
            throw new InvalidOperationException($"Drone module '{module.Id}' is already attached.");
        // Ids are compared ordinally and case-sensitively here.
        if (Get(module.Id) != null)
            throw new InvalidOperationException(
                $"A drone module with id '{module.Id}' is already attached.");
        try
        {
            module.Attach(context, commands);
        }
        catch (Exception exception)
        {
            // The failed module has already released itself, so it isn't added and may be attached
            // again later.
            context.LogError($"Drone module '{module.Id}' threw an exception while attaching: {exception}");
            return false;
        }
        modules.Add(module);
        tickSnapshot = null;
        context.Log($"Attached module '{module.Id}'");
        return true;
    }

    public bool Detach(DroneModule module)
    {
        // A module this host doesn't hold returns false without running any of its hooks.
        if (!modules.Remove(module))
            return false;
        // Clearing the fault mark lets the same module tick again if it is reattached.
        faultedModules.Remove(module);
        tickSnapshot = null;
        try
        {
            module.Detach();
        }
        catch (Exception exception)
        {
            context.LogError($"Drone module '{module.Id}' threw an exception while detaching: {exception}");
        }
        context.Log($"Detached module '{module.Id}'");
        return true;
    }

    public bool Detach(string id)
    {
        var module = Get(id);
        return module != null && Detach(module);
    }

    public void DetachAll()
    {
        // Detach() removes the module, so count is re-checked each pass.
        for (var index = modules.Count - 1; index >= 0; index--)
        {
            if (index < modules.Count)
                Detach(modules[index]);
        }
    }

    public T? Get<T>() where T : DroneModule => modules.OfType<T>().FirstOrDefault();

    public DroneModule? Get(string id) => modules.FirstOrDefault(m => m.Id == id);

    public void TickAll(float deltaTime)
    {
        // A module attached during the loop waits for the next call, because foreach keeps the old
        // array even after the field is reset.
        tickSnapshot ??= modules.ToArray();
        foreach (var module in tickSnapshot)
        {
            // A module detached earlier in this loop is still in the array, so IsAttached filters
            // it out.
            if (!module.IsAttached || faultedModules.Contains(module))
                continue;
            try
            {
                module.Tick(deltaTime);
            }
            catch (Exception exception)
            {
                // Isolate the faulting module; other modules keep ticking.
                faultedModules.Add(module);
                context.LogError(
                    $"Drone module '{module.Id}' threw an exception while ticking, it won't be ticked anymore: {exception}");
            }
        }
    }
}
