#!/usr/bin/env python3
"""
Makes the Android head's Resource class (Resource.Designer.cs) the way an Android build does:
Debian's aapt reads AndroidManifest.xml and Resources/ against the platform's framework-res.apk
and assigns the ids (0x7f, type, entry); its R.java is then written out as C# nested classes of
constants (Resource.Layout, Resource.Id, Resource.Drawable, ...). aapt takes only lower-case file
names, so the resource files are copied to a work folder in lower case first, and the names of
file resources (layouts, drawables, ...) get their own spelling back in the C#.

Needs: apt-get install -y aapt android-framework-res
Usage: resource_designer.py --manifest M --res DIR --namespace NS --work DIR --out FILE [--android-jar JAR]
"""
import argparse
import os
import re
import shutil
import subprocess
import sys

DEFAULT_JAR = "/usr/share/android-framework-res/framework-res.apk"

# R.java class names and the names that Xamarin.Android's Resource class gives them.
CLASS_NAMES = {
    "attr": "Attribute", "dimen": "Dimension", "anim": "Animation", "bool": "Boolean",
    "plurals": "Plurals", "styleable": "Styleable",
}


def fail(message):
    sys.stderr.write("resource_designer: error: " + message + "\n")
    sys.exit(1)


def copy_lower_case(res, work_res):
    """Copies res/<type>/<file> to work_res in lower case; returns {(type, lower stem): stem}."""
    spelling = {}
    if os.path.exists(work_res):
        shutil.rmtree(work_res)
    for folder in sorted(os.listdir(res)):
        source = os.path.join(res, folder)
        if not os.path.isdir(source):
            continue
        kind = folder.split("-")[0]
        os.makedirs(os.path.join(work_res, folder))
        for name in sorted(os.listdir(source)):
            stem = name.split(".")[0]
            key = (kind, stem.lower())
            if spelling.get(key, stem) != stem:
                fail("%s/%s and %s differ only in case" % (folder, name, spelling[key]))
            spelling[key] = stem
            shutil.copyfile(os.path.join(source, name), os.path.join(work_res, folder, name.lower()))
    return spelling


def run_aapt(manifest, work_res, gen, jar):
    aapt = shutil.which("aapt")
    if aapt is None:
        fail("aapt not found; install it with: apt-get install -y aapt android-framework-res")
    if not os.path.isfile(jar):
        fail(jar + " not found; install it with: apt-get install -y android-framework-res")
    if os.path.exists(gen):
        shutil.rmtree(gen)
    os.makedirs(gen)
    command = [aapt, "package", "-f", "-m", "-J", gen, "-M", manifest, "-S", work_res, "-I", jar]
    result = subprocess.run(command, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
    if result.returncode != 0:
        fail("aapt failed:\n" + result.stdout)
    for folder, _, files in os.walk(gen):
        if "R.java" in files:
            return open(os.path.join(folder, "R.java"), encoding="utf-8").read()
    fail("aapt wrote no R.java")


def parse_r_java(text):
    """Returns [(java class, [(field, value text, is array)])] in R.java's order."""
    classes = []
    for match in re.finditer(r"public static final class (\w+) \{(.*?)\n    \}", text, re.S):
        fields = []
        for field in re.finditer(r"public static final int(\[\])?\s+(\w+)\s*=\s*(\{[^}]*\}|0x[0-9a-fA-F]+|\d+);",
                                 match.group(2)):
            fields.append((field.group(2), field.group(3), field.group(1) is not None))
        classes.append((match.group(1), fields))
    return classes


def write_csharp(classes, spelling, namespace, out):
    lines = [
        "/* Generated at build by build/resource_designer.py from AndroidManifest.xml and Resources/",
        " * through aapt: the app's resource ids, as Resource.Layout, Resource.Id, ... Do not edit. */",
        "",
        "namespace " + namespace,
        "{",
        "    public partial class Resource",
        "    {",
    ]
    for java_name, fields in classes:
        if not fields:
            continue
        lines.append("        public partial class " + CLASS_NAMES.get(java_name, java_name.capitalize()))
        lines.append("        {")
        for name, value, is_array in fields:
            name = spelling.get((java_name, name), name)
            if is_array:
                lines.append("            public static int[] %s = new int[] %s;" % (name, value.replace("\n", " ")))
            else:
                lines.append("            public const int %s = %s;" % (name, value))
        lines.append("        }")
        lines.append("")
    if lines[-1] == "":
        lines.pop()
    lines += ["    }", "}", ""]
    os.makedirs(os.path.dirname(os.path.abspath(out)), exist_ok=True)
    with open(out, "w", encoding="utf-8") as handle:
        handle.write("\n".join(lines))


def main():
    parser = argparse.ArgumentParser(description="Makes Resource.Designer.cs from Android resources with aapt.")
    parser.add_argument("--manifest", required=True)
    parser.add_argument("--res", required=True)
    parser.add_argument("--namespace", required=True)
    parser.add_argument("--work", required=True)
    parser.add_argument("--out", required=True)
    parser.add_argument("--android-jar", default=os.environ.get("ANDROID_JAR", DEFAULT_JAR))
    args = parser.parse_args()
    work_res = os.path.join(args.work, "res")
    spelling = copy_lower_case(args.res, work_res)
    text = run_aapt(args.manifest, work_res, os.path.join(args.work, "gen"), args.android_jar)
    write_csharp(parse_r_java(text), spelling, args.namespace, args.out)


if __name__ == "__main__":
    main()
