using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Holds the character's corrective-bone solvers and drives their evaluation.
/// </summary>
[DisallowMultipleComponent]
public class CorrectiveBonesController : MonoBehaviour {
    /// <summary>
    /// Keeps data serialized under the old "bindings" name. Removing this attribute drops those
    /// assignments.
    /// </summary>
    [FormerlySerializedAs("bindings")]
    public CorrectiveBonesSolver[] solvers;

    /// <summary>
    /// Initialises every solver against the character's bone transforms.
    /// </summary>
    public void Init(BonesMapping bonesMapping) {
        if (solvers == null) {
            return;
        }

        // Duplicates are only logged. Every solver is still initialised.
        ValidateDuplicateCorrectiveTargets();
        foreach (CorrectiveBonesSolver solver in solvers) {
            if (solver != null) {
                solver.Init(bonesMapping);
            }
        }
    }

    /// <summary>
    /// Runs every evaluation-enabled solver; holds the others at their rest pose when
    /// <see cref="CorrectiveBonesSolver.evaluationEnabled"/> is off.
    /// </summary>
    public void Evaluate() {
        if (solvers == null) {
            return;
        }

        foreach (CorrectiveBonesSolver solver in solvers) {
            if (solver == null) {
                continue;
            }

            // Disabled solvers are actively held at rest on each call rather than skipped.
            if (solver.evaluationEnabled) {
                solver.Evaluate();
            } else {
                solver.HoldAtRest();
            }
        }
    }

    /// <summary>The solver at <paramref name="index"/>, or null when out of range.</summary>
    public CorrectiveBonesSolver GetSolver(int index) {
        if (solvers == null || index < 0 || index >= solvers.Length) {
            return null;
        }

        return solvers[index];
    }

    /// <summary>
    /// Display label for the solver at <paramref name="index"/> — its own display name,
    /// or a placeholder when the entry is unset.
    /// </summary>
    public string GetDisplayName(int index) {
        if (solvers == null || index < 0 || index >= solvers.Length) {
            return "None";
        }

        CorrectiveBonesSolver solver = solvers[index];
        if (solver == null) {
            // A null entry is labelled by its 1-based position.
            return $"Solver {index + 1}";
        }

        return solver.GetDisplayName();
    }

    /// <summary>
    /// Appends a new empty solver entry to <see cref="solvers"/>, named unique within
    /// this controller.
    /// </summary>
    public void AddSolver() {
        CorrectiveBonesSolver newSolver = new CorrectiveBonesSolver();
        newSolver.displayName = GenerateUniqueSolverName();

        if (solvers == null) {
            solvers = new[] { newSolver };
            return;
        }

        // The array is replaced rather than grown in place, so callers caching the old solvers
        // array stop seeing updates.
        CorrectiveBonesSolver[] resized = new CorrectiveBonesSolver[solvers.Length + 1];
        Array.Copy(solvers, resized, solvers.Length);
        resized[solvers.Length] = newSolver;
        solvers = resized;
    }

    /// <summary>
    /// Smallest free <c>Solver {n}</c> name for a new entry.
    /// </summary>
    private string GenerateUniqueSolverName() {
        // This always terminates. At most solvers.Length names can be taken, so some n up to
        // Length+1 is free. For example, "Solver 1" and "Solver 3" yield "Solver 2".
        for (int n = 1; true; n++) {
            string candidate = $"Solver {n}";
            bool taken = false;
            if (solvers != null) {
                for (int i = 0; i < solvers.Length; i++) {
                    if (solvers[i] != null && solvers[i].displayName == candidate) {
                        taken = true;
                        break;
                    }
                }
            }

            if (!taken) {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Removes the solver at <paramref name="index"/> from <see cref="solvers"/>,
    /// releasing its native buffers first.
    /// </summary>
    public void RemoveSolver(int index) {
        if (solvers == null || index < 0 || index >= solvers.Length) {
            return;
        }

        // Disposed before the reference is dropped, because DisposeAll can no longer reach it
        // afterwards.
        solvers[index]?.Dispose();

        CorrectiveBonesSolver[] resized = new CorrectiveBonesSolver[solvers.Length - 1];
        // Copies the elements before and after index. For example, removing 1 from a length-4
        // array copies [0], then [2..3] into [1..2].
        Array.Copy(solvers, 0, resized, 0, index);
        if (index < solvers.Length - 1) {
            Array.Copy(solvers, index + 1, resized, index, solvers.Length - index - 1);
        }

        solvers = resized;
    }

    /// <summary>
    /// Logs an error for every corrective bone targeted by more than one enabled solver.
    /// </summary>
    public void ValidateDuplicateCorrectiveTargets() {
        if (solvers == null) {
            return;
        }

        System.Collections.Generic.Dictionary<Transform, CorrectiveBonesSolver> writers =
            new System.Collections.Generic.Dictionary<Transform, CorrectiveBonesSolver>();

        foreach (CorrectiveBonesSolver solver in solvers) {
            // Only enabled solvers compete for a bone. The first writer found is the one reported
            // against later ones, including a solver that lists the same bone twice.
            if (solver == null || !solver.evaluationEnabled) {
                continue;
            }

            Transform[] bones = solver.correctiveBones;
            if (bones == null) {
                continue;
            }

            foreach (Transform bone in bones) {
                if (bone == null) {
                    continue;
                }

                if (writers.TryGetValue(bone, out CorrectiveBonesSolver previous)) {
                    Debug.LogError(
                        $"CorrectiveBonesController on '{name}': corrective bone '{bone.name}' is targeted by both enabled solvers '{previous.GetDisplayName()}' and '{solver.GetDisplayName()}'.",
                        this);
                } else {
                    writers.Add(bone, solver);
                }
            }
        }
    }

    /// <summary>Disposes every solver (releasing native buffers). Call on teardown.</summary>
    public void DisposeAll() {
        if (solvers == null) {
            return;
        }

        foreach (CorrectiveBonesSolver solver in solvers) {
            solver?.Dispose();
        }
    }

    /// <summary>
    /// Releases every solver's native buffers when the component goes away.
    /// </summary>
    private void OnDestroy() {
        DisposeAll();
    }
}
