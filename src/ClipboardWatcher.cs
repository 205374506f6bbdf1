namespace Pip {
    internal enum CopyKind {
        None, Link, Number, Code, LongText
    }

    /// <summary>
    /// Holds the sorted kinds that CopyKind names, alongside the fox's own poses.
    /// </summary>
    internal enum Sprite {
        Stand, StepA, StepB, Sit, Held, Fly, Sleep, Eat, Land, Link, Number, Code, LongText
    }
    internal enum Speech { Hello, Link, Number, Code, LongText, Feed }
    internal enum Symbol { Paw, Link, Number, Code, Paper, Biscuit, Moon, Sun, Power }
}
