/*
 * Scene components for laying out patrol paths: PatrolNode holds a list of PatrolLink settings
 * whose fields mirror those PLink serializes, plus a direction choice and copy flags.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class PatrolNode : MonoBehaviour {
   void Start() { }

   public List<PatrolLink> links = new List<PatrolLink>();
}

[System.Serializable]
public class PatrolLink {
   public enum PathDir {
      Random,
      ToA,
      ToB
   }

   public PatrolManager.TraverseType canTraverse = PatrolManager.TraverseType.All;
   public PatrolNode A, B;
   public PathDir dir = PathDir.Random;
   public int segments = 1;
   public float bezierAMagnitude = 1;
   public float bezierBMagnitude = 1;
   public float bezierAAngle = 0;
   public float bezierBAngle = 0;
   public float chooseOdds = 1;

   public bool copyDirectionAlongCircuit = false;

   public bool copyToSister = false;

   /// <summary>
   /// Runs after the field initializers, so new links get 5 segments and handle magnitudes of 10
   /// rather than the declared values, and the protected copies start equal to them; pD, cBAA and
   /// cBBA keep their defaults.
   /// </summary>
   public PatrolLink() {
      segments = 5;
      bezierAMagnitude = 10;
      bezierBMagnitude = 10;
      chooseOdds = 1;
      canTraverse = PatrolManager.TraverseType.All;
      dir = PathDir.Random;
      cSeg = segments;
      cBAM = bezierAMagnitude;
      cBBM = bezierBMagnitude;
      cOdds = chooseOdds;
      ccT = canTraverse;
   }

   protected PatrolManager.TraverseType ccT;
   protected PathDir pD;
   protected int cSeg;
   protected float cBAA, cBAM, cBBA, cBBM;
   protected float cOdds;

}
