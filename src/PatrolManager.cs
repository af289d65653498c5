/*
 * Builds one shared patrol graph from text caches stored under Resources, loading a cache each
 * time the world generator reports a block, with its points scaled, turned about Y and offset by
 * that block's transform. Endpoints that coincide with existing nodes are reused, so blocks join
 * up into one network. Freshly created nodes then get travel directions assigned by random walks
 * along their circuits. Callers query the graph through the closest-node and closest-link
 * searches, PNode.GetNext picks a weighted next link, and PLink.GeneratePath turns a link into
 * points on a cubic Bézier curve.
 */
#pragma warning disable 0618

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

[ExecuteInEditMode]
public class PatrolManager : MonoBehaviour {
   public static PatrolManager instance;

   /// <summary>
   /// Static, so it outlives any one manager; Awake clears it, dropping nodes left by an earlier
   /// manager.
   /// </summary>
   public static List<PNode> nodes = new List<PNode>();

   /// <summary>
   /// Bits are tested against PLink.traverseFlag with a bitwise AND, so a link accepts a type when
   /// any bit is shared. The Exclude values are complements and so also set every undefined bit;
   /// All sets all 32.
   /// </summary>
   [Flags]
   public enum TraverseType {
      None = 0,
      SmallVehicle = 1 << 0,
      MediumVehicle = 1 << 1,
      LargeVehicle = 1 << 2,
      CopChase = 1 << 3,
      ExcludeSmall = ~SmallVehicle,
      ExcludeLarge = ~LargeVehicle,
      ExcludeCopsOnly = ~CopChase,
      ExcludeCopsAndLarge = ~(CopChase | LargeVehicle),
      All = ~0,
   }

   #region Loading internal caches
   /// <summary>
   /// Absolute asset-folder path of the same folder that resourceDataPath names relative to
   /// Resources, the form Resources.Load needs.
   /// </summary>
   public static string cacheDataPath {
      get { return Application.dataPath + "/Resources/PatrolCache/"; }
   }

   public static string resourceDataPath {
      get { return "PatrolCache/"; }
   }
   #endregion

   void Awake() {
      instance = this;
      if (nodes != null) {
         nodes.Clear();
      }
   }

   void Start() {
      // Otherwise the flag stays false and Update subscribes as soon as Generator.active is
      // non-null, without checking whether the game is playing.
      if (Application.isPlaying && Generator.active != null) {
         Generator.active.OnLoadBlock += LoadInBlockCache;
         registeredForBlockLoad = true;
      } else {
         registeredForBlockLoad = false;
      }
   }

   void OnEnable() {
      instance = this;
   }

   /// <summary>
   /// Linear scan; nodes with no link matching the type are skipped, and null comes back when none
   /// qualify.
   /// </summary>
   public PNode GetClosestNode(Vector3 position, TraverseType type = TraverseType.All) {
      PNode closest = null;
      float dist = float.MaxValue;
      float cDist;
      for (int i = 0; i < nodes.Count; i++) {
         if (nodes[i] != null && nodes[i].CanHostType(type)) {
            cDist = Vector3.Distance(nodes[i].pos, position);
            if (cDist < dist) {
               dist = cDist;
               closest = nodes[i];
            }
         }
      }
      return closest;
   }

   public PLink GetClosestLink(Vector3 position, TraverseType type = TraverseType.All) {
      PLink closest = null;
      float dist = float.MaxValue;
      float cDist;
      float linkDist;
      bool A;
      for (int i = 0; i < nodes.Count; i++) {
         if (nodes[i] != null && nodes[i].CanHostType(type)) {
            cDist = Vector3.Distance(nodes[i].pos, position);
            for (int j = 0; j < nodes[i].links.Length; j++) {
               // The score averages the distances to this end, the midpoint and the far end. It is
               // the same sum from either end, so visiting a link twice does not change the
               // winner. Example: a position at A (0,0,0) with B at (10,0,0) scores (0 + 5 + 10) /
               // 3 = 5.
               if (nodes[i].links[j] != null && ((int)type & nodes[i].links[j].traverseFlag) != 0) {
                  A = nodes[i].links[j].A == nodes[i];
                  linkDist = (cDist
                           + Vector3.Distance(position, (nodes[i].links[j].A.pos + nodes[i].links[j].B.pos) * 0.5f)
                           + Vector3.Distance(position, A ? nodes[i].links[j].B.pos : nodes[i].links[j].A.pos))
                          / 3f;
                  if (linkDist < dist) {
                     dist = linkDist;
                     closest = nodes[i].links[j];
                  }
               }
            }
         }
      }
      return closest;
   }

   public void LoadInBlockCache(GameObject block) {
      DC.Log("Loading in cache for: " + block.name, DC.Person.All, "AI");
      string blockName = block.name;
      // Instantiated copies carry the suffix "(Clone)", and its seven characters are cut from the
      // end so the name matches the cache asset.
      if (blockName.Contains("(Clone)")) {
         blockName = blockName.Substring(0, blockName.Length - 7);
      }
      // Resources.Load returns null when no asset matches, which leads to the error branch.
      TextAsset ass = Resources.Load<TextAsset>(resourceDataPath + blockName);
      if (ass) {
         string dat = ass.text;
         DC.Log("Found cached data for: " + block.name + "\n\n" + ass.text, DC.Person.All, "AI");
         LoadInCache(dat, block.transform.position, block.transform.lossyScale, block.transform.rotation.eulerAngles.y);
      } else {
         DC.Error("Couldnt find the freaking cache at " + resourceDataPath + blockName, DC.Person.All, "AI");
      }
   }

   /// <summary>
   /// Records are separated by ';' and fields within a record by '|'. Each endpoint is scaled per
   /// axis, turned by rotation degrees about Y, then offset: (1,0,0) with scale 2 and rotation 90
   /// becomes (0,0,-2) plus offset.
   /// </summary>
   public void LoadInCache(string textData, Vector3 offset, Vector3 scale, float rotation) {
      string[] data = textData.Split(new char[]{';'});
      PLink[] links = new PLink[data.Length];
      List<PNode> newNodes = new List<PNode>();
      for (int i = 0; i < data.Length; i++) {
         Vector3 pA, pB;
         PNode A = null, B = null;
         int d;
         PLink cL = PLink.Deserialize(data[i], out pA, out pB, out d);
         pA = offset + (Quaternion.Euler(0, rotation, 0) * new Vector3(pA.x * scale.x, pA.y * scale.y, pA.z * scale.z));
         pB = offset + (Quaternion.Euler(0, rotation, 0) * new Vector3(pB.x * scale.x, pB.y * scale.y, pB.z * scale.z));
         // Unity's Vector3 equality is approximate, so endpoints within a tiny distance of an
         // existing node reuse it, joining links across records and blocks. The else-if means one
         // node fills at most one end.
         foreach (PNode node in nodes) {
            if (node.pos == pA) {
               A = node;
               cL.A = A;
            } else if (node.pos == pB) {
               B = node;
               cL.B = B;
            }
            if (A != null && B != null) {
               break;
            }
         }
         // Unmatched ends become new nodes, added both to the shared list and to newNodes, and
         // only newNodes gets directions randomised below.
         if (A == null) {
            A = new PNode();
            A.pos = pA;
            cL.A = A;
            newNodes.Add(A);
            nodes.Add(A);
         }
         if (B == null) {
            B = new PNode();
            B.pos = pB;
            cL.B = B;
            newNodes.Add(B);
            nodes.Add(B);
         }
         // Deserialize reports -1 for a start at A, 1 for a start at B, and 0 when the record has
         // none, which leaves start null.
         if (d != 0) {
            cL.start = d == -1 ? A : B;
         }

         // The arrays are rebuilt with the link appended, so each link appears in the arrays of
         // both its nodes.
         List<PLink> list = new List<PLink>(A.links);
         list.Add(cL);
         A.links = list.ToArray();
         list = new List<PLink>(B.links);
         list.Add(cL);
         B.links = list.ToArray();
      }
      RandomizeCircuitDirection(newNodes.ToArray());
   }

   private void RandomizeCircuitDirection(PNode[] newNodes) {
      List<PNode> nodes = new List<PNode>(newNodes); //Will be altered so that we don't run cirles around nodes that are free
      int previousAmount = 0;
      // Drops nulls and nodes whose every link already has a start. Each removal breaks out and
      // starts a new pass, and passes end once one removes nothing.
      while (nodes.Count != previousAmount) {
         previousAmount = nodes.Count;
         for (int i = 0; i < nodes.Count; i++) {
            if (nodes[i] == null) {
               nodes.RemoveAt(i);
               break;
            }
            bool free = true;
            for (int l = 0; l < nodes[i].links.Length; l++) {
               if (nodes[i].links[l] != null && nodes[i].links[l].start == null) {
                  free = false;
                  break;
               }
            }
            if (free) {
               nodes.RemoveAt(i);
               break;
            }
         }
      }
      // SetDirection removes each node it visits from this list, so every iteration shrinks it by
      // at least the starting node.
      while (nodes.Count > 0) {
         int start = Generator.Range(0, nodes.Count);
         PNode leg = null;
         // Scans all nodes from a random index and keeps the last one with exactly two links; only
         // when there is none does the random node itself start the walk.
         for (int i = 0; i < nodes.Count; i++) { //don't start on a node that has a T split
            if (nodes[(start + i) % nodes.Count] != null && nodes[(start + i) % nodes.Count].links.Length == 2) {
               leg = nodes[(start + i) % nodes.Count];
            }
         }

         if (leg == null) {
            leg = nodes[start];
         }
         SetDirection(leg, nodes, null, true);
      }
   }

   /// <summary>
   /// Gives links a start node, meaning travel leaves from there, walking recursively from current
   /// and removing each visited node from ignoredList.
   /// </summary>
   private void SetDirection(PNode current, List<PNode> ignoredList, PLink last = null, bool first = false) {
      if (ignoredList != null) {
         ignoredList.Remove(current);
      }
      PLink i;
      // On the first call a random link leads out of current. With two links, the other one starts
      // at the neighbour, so travel flows in through one and out through the other. With more
      // links, a link where current is A, when current is also A on the chosen link, leads out too
      // and the walk goes on from its B end. Any other link gets start B, which points it into
      // current when current is A and out of it when current is B.
      if (first) {
         int mid = Generator.Range(0, current.links.Length);
         current.links[mid].start = current;
         if (current.links.Length == 2) {
            current.links[(mid + 1) % 2].start = current.links[(mid + 1) % 2].A == current ? current.links[(mid + 1) % 2].B : current.links[(mid + 1) % 2].A;
         } else {
            bool A = current.links[mid].A == current;
            for (int j = 1; j < current.links.Length; j++) {
               i = current.links[(mid + j) % current.links.Length];
               if (i.A == current && A) {
                  i.start = current;
                  SetDirection(i.B, ignoredList, i);
               } else {
                  i.start = i.B;
               }
            }
         }

         // The walk then goes on from the far end of the chosen link, with that link passed as the
         // one arrived by.
         SetDirection(current.links[mid].A == current ? current.links[mid].B : current.links[mid].A, ignoredList, current.links[mid]);
      } else {
         // On later calls, every link still lacking a start is pointed away from current, and the
         // walk follows it only into nodes not yet visited.
         PNode A;
         bool mid = false;
         for (int j = 0; j < current.links.Length; j++) {
            i = current.links[j];
            if (i.start == null) {
               i.start = current;
               if (i.A == current) {
                  A = i.B;
               } else {
                  A = i.A;
               }
               if (ignoredList.Contains(A)) {
                  SetDirection(A, ignoredList, i);
               }
               mid = true;
            }
         }
         // If every link already had a start, the link (other than last) whose far node has the
         // most links starting there is redirected out of current, and ties keep the first found.
         // Example: far nodes with 1 and 2 outgoing links pick the second.
         if (!mid) {
            //Find the one with the most outward linkss
            PLink chosen = null;
            int chosenVal = -1;
            for (int j = 0; j < current.links.Length; j++) {
               i = current.links[j];
               if (i == last) {
                  continue;
               }
               if (i.A == current) {
                  A = i.B;
               } else {
                  A = i.A;
               }
               int val = 0;
               for (int k = 0; k < A.links.Length; k++) {
                  if (A.links[k].start == A) {
                     val++;
                  }
               }
               if (val > chosenVal) {
                  chosenVal = val;
                  chosen = i;
               }
            }
            if (chosen != null) {
               chosen.start = current;
            }
         }
      }
   }

   bool registeredForBlockLoad;

   /// <summary>
   /// Catches a generator that appears after Start; the flag stops a second subscription.
   /// </summary>
   void Update() {
      if (!registeredForBlockLoad && Generator.active != null) {
         Generator.active.OnLoadBlock += LoadInBlockCache;
         registeredForBlockLoad = true;
      }
   }
}

public class PNode {
   public Vector3 pos;
   public PLink[] links = new PLink[0];

   /// <summary>
   /// Candidates skip null links and the link just travelled (current). Links that lead away from
   /// this node or have no start are weighted choices. Links that lead in are a backup, used only
   /// when no choice exists. With nothing at all, current is returned, which may be null.
   /// </summary>
   public PLink GetNext(PatrolManager.TraverseType travType = PatrolManager.TraverseType.All,
                        PLink current = null) {
      List<PLink> choices = new List<PLink>();
      List<PLink> bkup = null;
      float oddsTotal = 0;
      for (int i = 0; i < links.Length; i++) {
         if (links[i] == null) {
            continue;
         }
         if (current != null && links[i] == current) {
            continue;
         }
         if (((int)travType & links[i].traverseFlag) != 0) {
            if (links[i].start == null || links[i].start == this) {
               oddsTotal += links[i].chooseOdds;
               choices.Add(links[i]);
            } else if (choices.Count == 0) {
               if (bkup == null) {
                  bkup = new List<PLink>();
               }

               bkup.Add(links[i]);
            }
         }
      }
      if (choices.Count == 0 && bkup != null && bkup.Count > 0) {
         DC.Log("had to use the backup links", DC.Person.All, "AI");
         choices = bkup;
         foreach (PLink link in bkup) {
            oddsTotal += link.chooseOdds;
         }
      }
      if (choices.Count == 0) {
         DC.Error("no links? had to return current...", DC.Person.All, "AI");
         return current;
      }
      // Weighted pick: with odds 1 and 3 the total is 4, and a draw of 2.5 passes 1 and stops at
      // 4, choosing the second. choices[0] covers the case where no running sum reaches the draw.
      float oddsPost = Generator.Range(0f, oddsTotal);
      float oddsCurrent = 0;
      for (int i = 0; i < choices.Count; i++) {
         oddsCurrent += choices[i].chooseOdds;
         if (oddsCurrent >= oddsPost) {
            return choices[i];
         }
      }
      return choices[0];
   }

   /// <summary>
   /// True when any non-null link shares a bit with the requested type; a node with no links hosts
   /// nothing.
   /// </summary>
   public bool CanHostType(PatrolManager.TraverseType travType) {
      for (int i = 0; i < links.Length; i++) {
         if (links[i] != null && ((int)travType & links[i].traverseFlag) != 0) {
            return true;
         }
      }
      return false;
   }
}

public class PLink {
   /// <summary>
   /// TraverseType bits stored as an int; ~0 admits every type.
   /// </summary>
   public int traverseFlag = ~0;
   public int segments = 1;
   public float bezierAMagnitude = 1;
   public float bezierBMagnitude = 1;
   public float bezierAAngle;
   public float bezierBAngle;
   public float chooseOdds = 1;
   public PNode A, B;

   // determines the start node of this link
   public PNode start;

   /// <summary>
   /// Returns segments + 1 points from A to B, reversed when starting from B. Each handle sits at
   /// its magnitude along the A-to-B direction (reversed at B), turned by its angle about Y. With 2
   /// segments the points fall at t = 0, 0.5 and 1, and t = 1 lands exactly on B. Zero or fewer
   /// segments give only A.
   /// </summary>
   public List<Vector3> GeneratePath(PNode from, bool debug = false) {
      if (from == null) {
         if (debug) {
            DC.Error("your start node is null :T", DC.Person.All, "AI");
         }
         return new List<Vector3>();
      }
      if (from != A && from != B) {
         if (debug) {
            DC.Error("Uhh, this start node doesn't match the A or B of the link? Start: " + from + "; A: " + A
                     + "; B: " + B, DC.Person.All, "AI");
         }
         return new List<Vector3>() { from.pos };
      }
      Vector3 a = A.pos;
      Vector3 aH, bH;
      Vector3 b = B.pos;
      Vector3 dir = (b - a).normalized;
      aH = a + (Quaternion.Euler(0, bezierAAngle, 0) * dir * bezierAMagnitude);
      bH = b + (Quaternion.Euler(0, bezierBAngle, 0) * -dir * bezierBMagnitude);
      List<Vector3> path = new List<Vector3>() { a };
      if (debug) {
         DC.Log("generating curve", DC.Person.All, "AI");
      }
      float pCent;
      for (int i = 0; i < segments; i++) {
         pCent = (float)(i + 1) / (float)segments;
         Vector3 pos = new Vector3();
         pos = Mathf.Pow(1 - pCent, 3) * a
               + 3 * Mathf.Pow(1 - pCent, 2) * pCent * aH
               + 3 * (1 - pCent) * Mathf.Pow(pCent, 2) * bH
               + Mathf.Pow(pCent, 3) * b;
         path.Add(pos);
         if (debug) {
            DC.Log("t" + i + ": " + pCent + "; pos: " + pos, DC.Person.All, "AI");
         }
      }
      if (from == B) {
         List<Vector3> n = new List<Vector3>();
         for (int i = path.Count - 1; i >= 0; i--) {
            n.Add(path[i]);
         }
         path = n;
      }
      return path;
   }

   /// <summary>
   /// Writes '|'-separated key:value pairs. Positions use the invariant culture, so their decimal
   /// point cannot clash with the commas between components. The d entry appears only when start is
   /// set, as a or b.
   /// </summary>
   public string Serialize() {
      string d = string.Empty;
      d += "f:" + traverseFlag + "|";
      d += "A:" + A.pos.x.ToString(CultureInfo.InvariantCulture) + "," + A.pos.y.ToString(CultureInfo.InvariantCulture) + "," + A.pos.z.ToString(CultureInfo.InvariantCulture) + "|";
      d += "B:" + B.pos.x.ToString(CultureInfo.InvariantCulture) + "," + B.pos.y.ToString(CultureInfo.InvariantCulture) + "," + B.pos.z.ToString(CultureInfo.InvariantCulture) + "|";
      d += "s:" + segments + "|";
      d += "bAA:" + bezierAAngle + "|" + "bAM:" + bezierAMagnitude + "|" + "bBA:" + bezierBAngle + "|" + "bBM:" +
           bezierBMagnitude + "|";
      d += "o:" + chooseOdds;
      if (start != null) {
         d += "|d:" + (start == A ? "a" : "b");
      }
      return d;
   }

   /// <summary>
   /// Reads the Serialize format in any field order and ignores unknown keys. A failed TryParse
   /// sets its field to zero rather than keeping the default. A missing A or B leaves -1,-1,-1; a d
   /// of "a" gives -1, any other value gives 1, and no d gives 0.
   /// </summary>
   public static PLink Deserialize(string inData, out Vector3 pA, out Vector3 pB, out int dir) {
      string[] splitD = inData.Split(new char[]{'|'});
      PLink fin = new PLink();
      pA = -Vector3.one;
      pB = -Vector3.one;
      dir = 0;
      for (int i = 0; i < splitD.Length; i++) {
         string[] s = splitD[i].Split(new char[]{':'});
         string n = s[0];
         string v = s[1];
         switch (n) {
         case "f":
            int.TryParse(v, out fin.traverseFlag);
            break;
         case "A":
         case "B":
            string[] comma = v.Split(new char[]{','});
            Vector3 a = new Vector3();
            float.TryParse(comma[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a.x);
            float.TryParse(comma[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.y);
            float.TryParse(comma[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.z);
            if (n == "A") {
               pA = a;
            } else {
               pB = a;
            }
            break;
         case "s":
            int.TryParse(v, out fin.segments);
            break;
         case "bAA":
            float.TryParse(v, out fin.bezierAAngle);
            break;
         case "bAM":
            float.TryParse(v, out fin.bezierAMagnitude);
            break;
         case "bBA":
            float.TryParse(v, out fin.bezierBAngle);
            break;
         case "bBM":
            float.TryParse(v, out fin.bezierBMagnitude);
            break;
         case "o":
            float.TryParse(v, out fin.chooseOdds);
            break;
         case "d":
            dir = v == "a" ? -1 : 1;
            break;
         }
      }
      return fin;
   }
}
