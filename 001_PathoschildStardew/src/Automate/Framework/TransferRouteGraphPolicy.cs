/*
 * Checks a directed route graph, given as node-to-children sets, for cycles, overlong paths and
 * too many nodes, and tests whether adding an edge would close a cycle. Audit starts a depth-first
 * Visit from every node seen as a key or as a child. The state, memoised longest paths and visit
 * counter are shared across starts, so each node is expanded once. The first non-Safe result stops
 * the audit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pathoschild.Stardew.Automate.Framework;

internal static class TransferRouteGraphPolicy
{
    /// <summary>
    /// Visiting marks nodes on the current depth-first path, so meeting one again means a back edge
    /// and therefore a cycle.
    /// </summary>
    private enum VisitState
    {
        Unknown,
        Visiting,
        Complete,
    }

    public static RouteSafetyResult Audit<TNode>(
        IReadOnlyDictionary<TNode, HashSet<TNode>> edges,
        int maximumHops,
        int maximumVisitedNodes)
        where TNode : notnull
    {
        Dictionary<TNode, VisitState> states = new();
        Dictionary<TNode, int> longestPaths = new();
        int visited = 0;
        foreach (TNode node in edges.Keys.Concat(edges.Values.SelectMany(nodes => nodes)).Distinct())
        {
            RouteSafetyResult result = Visit(node, edges, states, longestPaths, maximumHops, maximumVisitedNodes, ref visited, out int _);
            if (result != RouteSafetyResult.Safe)
                return result;
        }
        return RouteSafetyResult.Safe;
    }

    private static RouteSafetyResult Visit<TNode>(
        TNode node,
        IReadOnlyDictionary<TNode, HashSet<TNode>> edges,
        Dictionary<TNode, VisitState> states,
        Dictionary<TNode, int> longestPaths,
        int maximumHops,
        int maximumVisitedNodes,
        ref int visited,
        out int longestPath)
        where TNode : notnull
    {
        if (states.GetValueOrDefault(node) == VisitState.Visiting)
        {
            longestPath = 0;
            return RouteSafetyResult.Cycle;
        }
        if (states.GetValueOrDefault(node) == VisitState.Complete)
        {
            longestPath = longestPaths[node];
            return RouteSafetyResult.Safe;
        }
        // Only first expansions count, since Visiting and Complete nodes return earlier. With
        // maximumVisitedNodes set to 2, the third new node fails.
        if (++visited > maximumVisitedNodes)
        {
            longestPath = 0;
            return RouteSafetyResult.NodeBudgetExceeded;
        }

        states[node] = VisitState.Visiting;
        longestPath = 0;
        if (edges.TryGetValue(node, out HashSet<TNode>? children))
        {
            foreach (TNode child in children)
            {
                RouteSafetyResult result = Visit(child, edges, states, longestPaths, maximumHops, maximumVisitedNodes, ref visited, out int childPath);
                if (result != RouteSafetyResult.Safe)
                    return result;
                // Path length counts edges: a leaf is 0 and its parent is 1. With maximumHops set
                // to 1, the chain A->B->C fails at A, whose length is 2.
                longestPath = Math.Max(longestPath, childPath + 1);
                if (longestPath > maximumHops)
                    return RouteSafetyResult.HopLimitExceeded;
            }
        }
        // Early returns leave a node marked Visiting with no stored length, but every failure also
        // ends the audit.
        states[node] = VisitState.Complete;
        longestPaths[node] = longestPath;
        return RouteSafetyResult.Safe;
    }

    /// <summary>
    /// Searches from destination; reaching source means a new edge source-&gt;destination would
    /// close a loop. A self-edge counts as a cycle.
    /// </summary>
    public static bool WouldCreateCycle<TNode>(TNode source, TNode destination, IReadOnlyDictionary<TNode, HashSet<TNode>> edges)
        where TNode : notnull
    {
        if (EqualityComparer<TNode>.Default.Equals(source, destination))
            return true;

        HashSet<TNode> visited = new();
        Stack<TNode> stack = new();
        stack.Push(destination);
        while (stack.Count > 0)
        {
            TNode node = stack.Pop();
            if (!visited.Add(node))
                continue;
            if (EqualityComparer<TNode>.Default.Equals(node, source))
                return true;
            if (edges.TryGetValue(node, out HashSet<TNode>? children))
            {
                foreach (TNode child in children)
                    stack.Push(child);
            }
        }
        return false;
    }
}
