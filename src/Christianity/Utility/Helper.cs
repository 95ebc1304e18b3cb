/*
 * Static helper for finding a descendant transform by partial name.
 */
namespace Christianity {
  using System;
  using UnityEngine;
  using Jotunn.Managers;
  using Jotunn.Configs;

  public class Helper {
    // searches all children of parent recursively for child
    public static Transform RecursiveFindChild(Transform parent, string childName) {
      foreach (Transform child in parent) {
        // Case-insensitive substring match; each subtree is searched before the next sibling, so
        // the first match in depth-first order is returned.
        if (child.name.ToLower().Contains(childName.ToLower())) {
          return child;
        }
        else {
          Transform found = RecursiveFindChild(child, childName);
          if (found != null) {
            return found;
          }
        }
      }
      return null;
    }
  }

}
