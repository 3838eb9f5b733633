// Stand-in for Unity's Input System package (UnityEngine.InputSystem), which no registry serves:
// the mouse's right button and the game's project-wide actions, whose "PingScan" is bound to it.
// The host presses and releases buttons; Engine.Step reads them once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public class ButtonControl {
    private static readonly List<ButtonControl> all = new List<ButtonControl>();
    private bool down;

    public ButtonControl() {
        all.Add(this);
    }

    public bool isPressed { get; private set; }
    public bool wasPressedThisFrame { get; private set; }

    /// <summary>Host-facing: holds the button down, from the next frame step on.</summary>
    public void Press() => down = true;
    public void Release() => down = false;

    internal static void ReadAll() {
        foreach (ButtonControl button in all) {
            button.wasPressedThisFrame = button.down && !button.isPressed;
            button.isPressed = button.down;
        }
    }
}

public class Mouse {
    public static Mouse current { get; } = new Mouse();
    public ButtonControl rightButton { get; } = new ButtonControl();
}

public class InputAction {
    public InputAction(string name, ButtonControl? binding) {
        this.name = name;
        this.binding = binding;
    }

    public string name { get; }
    /// <summary>The control that performs the action; the host may rebind it.</summary>
    public ButtonControl? binding { get; set; }
    public bool triggered { get; private set; }

    public event Action<CallbackContext>? performed;

    public bool WasPressedThisFrame() => triggered;

    internal void Read() {
        triggered = binding?.wasPressedThisFrame == true;
        if (triggered) performed?.Invoke(new CallbackContext(true));
    }

    public struct CallbackContext {
        public CallbackContext(bool performed) {
            this.performed = performed;
        }

        public bool performed { get; }
    }
}

/// <summary>The game's actions: "PingScan" on the mouse's right button.</summary>
public class InputActionAsset {
    private readonly List<InputAction> actions = new List<InputAction> { new InputAction("PingScan", Mouse.current.rightButton) };

    public InputAction? FindAction(string actionNameOrId, bool throwIfNotFound = false) {
        InputAction? action = actions.Find(a => a.name == actionNameOrId);
        if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
        return action;
    }

    internal void Read() => actions.ForEach(action => action.Read());
}

public static class InputSystem {
    public static InputActionAsset? actions { get; set; } = new InputActionAsset();

    internal static void Update() {
        ButtonControl.ReadAll();
        actions?.Read();
    }
}
