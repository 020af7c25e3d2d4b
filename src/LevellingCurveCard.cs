/*
 * Evaluates a piecewise linear curve: a start value at level 1, plus each step's slope applied up
 * to that step's Until level. FromDoc builds a curve from config in one of four forms: a plain
 * number, a curve name looked up in the bear database, a two-item list of start and slope, or a
 * mapping whose fields are set by reflection.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using DarkConfig;

/**
 * LevellingCurveCard: a card that defines a levelling formula for a certain player ability, in terms of bear level.
**/
[Serializable]
public class LevellingCurveCard {
    
    [ConfigMandatory]
    public double Start;
    [ConfigIgnore]
    public string CurveName;
    [ConfigAllowMissing]
    public CurveStepCard[] Curve = new CurveStepCard[0];
    

    public int GetFloorValueAtLevel(int level) {
        return Mathf.FloorToInt(this.GetValueAtLevel(level));
    }

    public float GetValueAtLevel(int level)
    {
        // With steps present, a level below 1 gives a negative step count; level 0 with start 10
        // and slope 2 gives 8.
        if(this.Curve.Length == 0 || level == 1) {
            return (float)this.Start;
        }

        double curValue = this.Start;
        int curLevel = 1;
        for(int i=0; i<this.Curve.Length; i++) {
            CurveStepCard step = this.Curve[i];
            // Example: start 10 with steps {Step 2, Until 5} and {Step 1}: level 7 gives 10 + (5 -
            // 1) × 2 = 18, then 18 + (7 - 5) × 1 = 20.
            int levelsThisStep = Mathf.Min(level, step.Until) - curLevel;
            curValue += levelsThisStep * step.Step;
            if(step.Until >= level) {
                return (float)curValue;
            }
            curLevel = step.Until;
        }
        return (float)curValue; // shouldn't happen
    }

    public static LevellingCurveCard FromDoc(LevellingCurveCard existing, DocNode doc) {
        if (doc.Type == DocNodeType.Scalar) {
            // A scalar that parses as a number becomes a flat curve; any other scalar is looked up
            // by name.
            double fixedValue = -1;
            if (Double.TryParse(doc.StringValue, out fixedValue)) {
                return new LevellingCurveCard { Start = fixedValue };
            }
            else {
                LevellingCurveCard namedCurve = SingletonBehaviour<AlphaGame>.Instance.bearDB.GetLevellingCurveNamed(doc.StringValue);
                return namedCurve;
            }
        }
        else if (doc.Type == DocNodeType.List) {
            // A [start, slope] list makes a single step whose Until defaults to Int32.MaxValue, so
            // the slope applies at every level.
            double slope = Double.Parse(doc[1].StringValue);
            return new LevellingCurveCard {
                Start = Double.Parse(doc[0].StringValue),
                Curve = new CurveStepCard[] { new CurveStepCard { Step = slope } }
            };
        }
        if (existing == null) {
            existing = new LevellingCurveCard();
        }
        DarkConfig.ConfigReifier.SetFieldsOnObject<LevellingCurveCard>(ref existing, doc);
        return existing;
    }

    [Serializable]
    public class CurveStepCard {
        [ConfigMandatory]
        public double Step;
        [ConfigAllowMissing]
        public int Until = Int32.MaxValue;
    }

}
